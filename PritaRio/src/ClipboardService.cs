#pragma warning disable IL2026, IL3050
using System;
using System.Threading.Tasks;
using Avalonia.Input;
using Avalonia.Input.Platform;
using System.Text.Json;

/// <summary>
/// Provides access to the system clipboard of the current top-level window and
/// exchanges keyed binary payloads with it as JSON text.
/// </summary>
/// <param name="windowProvider">The provider that supplies the current top-level window.</param>
internal sealed class ClipboardService(IWindowProvider windowProvider) : IClipboardService
{
    private readonly IWindowProvider _windowProvider = windowProvider ?? throw new System.ArgumentNullException(nameof(windowProvider));

    /// <summary>
    /// Clears the current contents of the system clipboard.
    /// </summary>
    public async Task ClearAsync()
    {
        var clipboard = _windowProvider.GetTopLevel()?.Clipboard ?? throw new System.Exception("Clipboard is unavailable.");
        await clipboard.ClearAsync();
    }

    /// <summary>
    /// Returns the clipboard of the current top-level window, or <c>null</c> if there is none.
    /// </summary>
    public IClipboard? GetClipboard()
    {
        return _windowProvider.GetTopLevel()?.Clipboard;
    }

    /// <summary>
    /// Writes a keyed payload to the system clipboard.
    /// </summary>
    /// <param name="key">The key identifying the payload.</param>
    /// <param name="data">The raw binary payload. If <c>null</c>, an empty 
    /// body is stored with the key.</param>
    public async Task WriteBytesAsync(string key, byte[]? data)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new System.ArgumentException("Key must not be empty.", nameof(key));
        }

        string body = data == null ? string.Empty : System.Convert.ToBase64String(data);
        string content = JsonSerializer.Serialize(new FormattedData<string, string>(key, body));

        var dataTransfer = new DataTransfer();
        dataTransfer.Add(DataTransferItem.CreateText(content));

        var clipboard = _windowProvider.GetTopLevel()?.Clipboard ?? throw new System.Exception("Clipboard is unavailable.");
        await clipboard.SetDataAsync(dataTransfer);
    }
    /// <summary>
    /// Reads a payload matching the specified key from the system clipboard.
    /// </summary>
    /// <param name="key">The expected key to match.</param>
    /// <returns>
    /// A task that returns the binary payload decoded from Base64 
    /// if a payload matching the key is found; otherwise, <c>null</c>.
    /// </returns>
    /// <exception cref="Exception">
    /// Thrown if the clipboard is not available.
    /// </exception>
    public async Task<byte[]?> ReadBytesAsync(string key)
    {
        var clipboard = _windowProvider.GetTopLevel()?.Clipboard ?? throw new System.Exception("Clipboard is unavailable.");
        var data = await clipboard.TryGetDataAsync();
        if (data == null)
        {
            return null;
        }
        var content = await data.TryGetTextAsync();
        if (string.IsNullOrWhiteSpace(content))
        {
            return null;
        }

        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(content);
        }
        catch
        {
            return null;
        }

        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Object &&
                root.TryGetProperty("header", out var headerProp) &&
                headerProp.ValueKind == JsonValueKind.String &&
                string.Equals(headerProp.GetString(), key, System.StringComparison.OrdinalIgnoreCase))
            {
                if (root.TryGetProperty("body", out var bodyProp))
                {
                    return bodyProp.GetBytesFromBase64();
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Returns whether the clipboard offers the named format. When exact is false, a format whose
    /// name contains the given one, in any case, also counts.
    /// </summary>
    public async Task<bool> HasFormatAsync(string format, bool exact)
    {
        var clipboard = _windowProvider.GetTopLevel()?.Clipboard ?? throw new System.Exception("Clipboard is unavailable.");
        foreach (var dataFormat in await clipboard.GetDataFormatsAsync())
        {
            if (string.Equals(dataFormat.Identifier, format, System.StringComparison.Ordinal) ||
                (!exact && dataFormat.Identifier.Contains(format, System.StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Places the text on the system clipboard, or clears the clipboard when the text is empty.
    /// Returns true if the clipboard was changed; false otherwise.
    /// </summary>
    /// <param name="text">The text to place on the clipboard.</param>
    /// <param name="clearWhenEmpty">Whether to clear the clipboard when the text is empty.</param>
    public async Task<bool> SetTextAsync(string text, bool clearWhenEmpty = true)
    {
        var clipboard = _windowProvider.GetTopLevel()?.Clipboard ?? throw new System.Exception("Clipboard is unavailable.");
        if (!string.IsNullOrEmpty(text))
        {
            await clipboard.SetTextAsync(text);
            return true;
        }
        if (clearWhenEmpty)
        {
            await clipboard.ClearAsync();
            return true;
        }
        return false;
    }
}
#pragma warning restore IL2026, IL3050
