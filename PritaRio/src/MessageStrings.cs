/// <summary>
/// Setting keys.
/// </summary>
internal static class MessageStrings
{
    /// <summary>Application theme.</summary>
    public static string ThemeKey() => "Theme";

    /// <summary>Automatic update check.</summary>
    public static string AutoCheckForUpdatesKey() => "AutoCheckForUpdates";

    /// <summary>Address of the signed version manifest.</summary>
    public static string UpdateManifestUrlKey() => "UpdateManifestUrl";

    /// <summary>RSA public key (XML) that checks the manifest signature.</summary>
    public static string UpdatePublicKeyKey() => "UpdatePublicKey";

    /// <summary>Main window height.</summary>
    public static string WindowHeightKey() => "WindowHeight";

    /// <summary>Main window left edge.</summary>
    public static string WindowLeftKey() => "WindowLeft";

    /// <summary>Main window maximized.</summary>
    public static string WindowIsMaximizedKey() => "WindowIsMaximized";

    /// <summary>Main window top edge.</summary>
    public static string WindowTopKey() => "WindowTop";

    /// <summary>Main window width.</summary>
    public static string WindowWidthKey() => "WindowWidth";

    /// <summary>First canvas background colour.</summary>
    public static string CanvasBackground1Key() => "CanvasBackground1";

    /// <summary>Second canvas background colour.</summary>
    public static string CanvasBackground2Key() => "CanvasBackground2";
}
