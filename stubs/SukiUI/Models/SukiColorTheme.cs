// Stand-in for the SukiUI package (not served by any registry here), written from the project's calls.
using Avalonia.Media;

namespace SukiUI.Models;

/// <summary>A named pair of colours that <see cref="SukiTheme.ChangeColorTheme"/> applies to the app.</summary>
public class SukiColorTheme
{
    public SukiColorTheme(string displayName, Color primary, Color accent)
    {
        DisplayName = displayName ?? throw new ArgumentNullException(nameof(displayName));
        Primary = primary;
        Accent = accent;
    }

    public string DisplayName { get; }

    public Color Primary { get; }

    public Color Accent { get; }

    public override string ToString() => DisplayName;
}
