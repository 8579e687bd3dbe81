/// <summary>
/// Setting keys.
/// </summary>
internal static class MessageStrings
{
    /// <summary>Application theme.</summary>
    public static string Text01() => "Theme";

    /// <summary>Automatic update check.</summary>
    public static string Text02() => "AutoCheckForUpdates";

    /// <summary>Address of the signed version manifest.</summary>
    public static string Text03() => "UpdateManifestUrl";

    /// <summary>RSA public key (XML) that checks the manifest signature.</summary>
    public static string Text04() => "UpdatePublicKey";

    /// <summary>Main window height.</summary>
    public static string Text05() => "WindowHeight";

    /// <summary>Main window left edge.</summary>
    public static string Text06() => "WindowLeft";

    /// <summary>Main window maximized.</summary>
    public static string Text07() => "WindowIsMaximized";

    /// <summary>Main window top edge.</summary>
    public static string Text08() => "WindowTop";

    /// <summary>Main window width.</summary>
    public static string Text09() => "WindowWidth";

    /// <summary>First canvas background colour.</summary>
    public static string Text10() => "CanvasBackground1";

    /// <summary>Second canvas background colour.</summary>
    public static string Text11() => "CanvasBackground2";
}
