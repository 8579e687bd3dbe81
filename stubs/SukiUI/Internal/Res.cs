// Stand-in for the SukiUI package (not served by any registry here), written from the project's calls.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace SukiUI.Internal;

/// <summary>Resource keys shared by the stand-in's templates, and a helper to follow them.</summary>
internal static class Res
{
    public const string Text = "SukiText";
    public const string Background = "SukiBackground";
    public const string CardBackground = "SukiCardBackground";
    public const string OpaqueCardBackground = "SukiOpaqueCardBackground";
    public const string BorderBrush = "SukiBorderBrush";
    public const string DialogOverlay = "SukiDialogOverlay";
    public const string PrimaryColor = "SukiPrimaryColor";
    public const string AccentColor = "SukiAccentColor";
    public const string PrimaryBrush = "SukiPrimaryBrush";

    /// <summary>Binds <paramref name="property"/> to a resource, following later changes like DynamicResource.</summary>
    public static T Follow<T>(this T control, AvaloniaProperty property, string key) where T : Control
    {
        control.Bind(property, control.GetResourceObservable(key));
        return control;
    }

    /// <summary>One-way binding of a target property to a property of another object.</summary>
    public static T From<T>(this T target, AvaloniaProperty property, AvaloniaObject source, AvaloniaProperty sourceProperty) where T : AvaloniaObject
    {
        target.Bind(property, source.GetObservable(sourceProperty));
        return target;
    }

    public static IBrush StatusBrush(Avalonia.Controls.Notifications.NotificationType type) => type switch
    {
        Avalonia.Controls.Notifications.NotificationType.Success => new SolidColorBrush(Color.FromRgb(0x3C, 0xB3, 0x71)),
        Avalonia.Controls.Notifications.NotificationType.Warning => new SolidColorBrush(Color.FromRgb(0xE8, 0x9B, 0x2B)),
        Avalonia.Controls.Notifications.NotificationType.Error => new SolidColorBrush(Color.FromRgb(0xE0, 0x4F, 0x4F)),
        _ => new SolidColorBrush(Color.FromRgb(0x3D, 0x8B, 0xE0)),
    };
}
