using Avalonia;
using Avalonia.Controls;

/// <summary>
/// Stores the window given to SetWindow. GetWindow and GetWindow2 return it, and GetTopLevel
/// returns Avalonia's TopLevel for it.
/// </summary>
sealed class WindowHolder : IWindowProvider
{
    Window window;

    public Window GetWindow()
    {
        return GetWindow2();
    }

    public TopLevel GetTopLevel()
    {
        // Returns null until SetWindow has supplied a window, instead of asking Avalonia about a
        // null window.
        if (GetWindow2() == null)
            return null;

        return TopLevel.GetTopLevel(GetWindow2());
    }

    public Window GetWindow2()
    {
        return window;
    }

    public void SetWindow(Window value)
    {
        window = value;
    }
}
