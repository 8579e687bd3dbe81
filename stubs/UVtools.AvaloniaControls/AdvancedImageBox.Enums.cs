// Stand-in for the UVtools.AvaloniaControls package, which no registry here serves.
// Written from the calls the PritaRio project makes (ActionBar.cs); not the package's own source.

namespace UVtools.AvaloniaControls;

public partial class AdvancedImageBox
{
    /// <summary>
    /// Mouse buttons that may start a pan by dragging (see <see cref="PanWithMouseButtons"/>).
    /// The app sets <see cref="MiddleButton"/>, the only drag button the box honours.
    /// </summary>
    [Flags]
    public enum MouseButtons
    {
        MiddleButton = 1 << 1,
    }

    /// <summary>
    /// How the mouse wheel changes the zoom (see <see cref="ZoomWithMouseWheelBehaviour"/>).
    /// </summary>
    public enum MouseWheelZoomBehaviours
    {
        /// <summary>
        /// The wheel steps through a fixed list of zoom levels; while Alt is held it zooms
        /// natively, i.e. continuously by about 10 % per wheel notch.
        /// </summary>
        ZoomLevelsAltNative,
    }
}
