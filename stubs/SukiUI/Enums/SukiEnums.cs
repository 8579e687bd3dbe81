// Stand-in for the SukiUI package (not served by any registry here), written from the project's calls.
namespace SukiUI.Enums;

/// <summary>What SukiWindow draws behind its content.</summary>
public enum SukiBackgroundStyle
{
    /// <summary>Large blurred circles in the primary and accent colours.</summary>
    Bubble,
}

/// <summary>Look of a toast's action button.</summary>
public enum SukiButtonStyles
{
    /// <summary>Filled with the primary colour.</summary>
    Flat,
    /// <summary>Pill-shaped corners.</summary>
    Rounded,
}

/// <summary>Look of the <see cref="SukiUI.Controls.Loading"/> spinner.</summary>
public enum LoadingStyle
{
    /// <summary>A plain rotating arc over a faint track.</summary>
    Simple,
    /// <summary>The rotating arc with a wide soft halo behind it.</summary>
    Glow,
}
