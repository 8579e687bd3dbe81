using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(TestApp))]
// Licence and toast messages reach every live view model, so the test classes run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the program's own application class headless, as Program.Main does on a desktop, with the
/// user's configuration folder in a fresh temporary folder.
/// </summary>
public static class TestApp
{
    [ModuleInitializer]
    internal static void UseTemporaryConfigFolder()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("pritario-").FullName);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<ShellApplication>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
