/*
 * Nested static classes hold string constants, so a caller writes a dotted path such as
 * Client.File.Open.Title and gets that same text.
 */
namespace PritaRio.Core;

/// <summary>
/// Localisation keys of the client; each value is the key's own path.
/// </summary>
internal static class Client
{
    public const string AppName = "AppName";
    public const string X = "X";

    internal static class File
    {
        internal static class Open
        {
            public const string Title = "File.Open.Title";
        }
    }

    internal static class Orchestrator
    {
        internal static class ErrorCantAddFile
        {
            /// <summary>
            /// Renaming an enclosing class leaves this value unchanged, so the string must be
            /// edited to keep matching its path.
            /// </summary>
            public const string Title = "Orchestrator.ErrorCantAddFile.Title";
        }
    }

    internal static class Editor
    {
        internal static class SaveSelection
        {
            public const string DialogTitle = "Editor.SaveSelection.DialogTitle";
        }
    }
}
