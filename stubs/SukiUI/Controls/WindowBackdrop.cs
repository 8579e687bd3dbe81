// Stand-in for the SukiUI package (not served by any registry here), written from the project's calls.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using SukiUI.Enums;
using SukiUI.Extensions;

namespace SukiUI.Controls;

/// <summary>Draws SukiWindow's background decoration for the chosen <see cref="SukiBackgroundStyle"/>.</summary>
internal sealed class WindowBackdrop : Control
{
    public static readonly StyledProperty<SukiBackgroundStyle> BackdropStyleProperty =
        AvaloniaProperty.Register<WindowBackdrop, SukiBackgroundStyle>(nameof(BackdropStyle));

    public static readonly StyledProperty<Color> PrimaryProperty =
        AvaloniaProperty.Register<WindowBackdrop, Color>(nameof(Primary), Colors.SteelBlue);

    public static readonly StyledProperty<Color> AccentProperty =
        AvaloniaProperty.Register<WindowBackdrop, Color>(nameof(Accent), Colors.Coral);

    static WindowBackdrop()
    {
        AffectsRender<WindowBackdrop>(BackdropStyleProperty, PrimaryProperty, AccentProperty);
    }

    public WindowBackdrop()
    {
        IsHitTestVisible = false;
        ClipToBounds = true;
    }

    public SukiBackgroundStyle BackdropStyle
    {
        get => GetValue(BackdropStyleProperty);
        set => SetValue(BackdropStyleProperty, value);
    }

    public Color Primary
    {
        get => GetValue(PrimaryProperty);
        set => SetValue(PrimaryProperty, value);
    }

    public Color Accent
    {
        get => GetValue(AccentProperty);
        set => SetValue(AccentProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        var bounds = new Rect(Bounds.Size);
        if (bounds.Width <= 0 || bounds.Height <= 0) return;

        switch (BackdropStyle)
        {
            case SukiBackgroundStyle.Bubble:
                var size = Math.Max(bounds.Width, bounds.Height);
                DrawBubble(context, Primary, bounds.Width * 0.12, bounds.Height * 0.18, size * 0.45, 0.30);
                DrawBubble(context, Accent, bounds.Width * 0.88, bounds.Height * 0.85, size * 0.50, 0.22);
                DrawBubble(context, Primary, bounds.Width * 0.72, bounds.Height * 0.10, size * 0.28, 0.18);
                DrawBubble(context, Accent, bounds.Width * 0.25, bounds.Height * 0.95, size * 0.30, 0.14);
                break;
        }
    }

    private static void DrawBubble(DrawingContext context, Color color, double x, double y, double radius, double alpha)
    {
        var brush = new RadialGradientBrush
        {
            GradientStops =
            {
                new GradientStop(color.WithAlpha(alpha), 0),
                new GradientStop(color.WithAlpha(alpha * 0.45), 0.55),
                new GradientStop(color.WithAlpha(0), 1),
            },
        };
        context.DrawEllipse(brush, null, new Point(x, y), radius, radius);
    }
}
