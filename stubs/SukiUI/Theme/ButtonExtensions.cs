// Stand-in for the SukiUI package (not served by any registry here), written from the project's calls.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Material.Icons;
using Material.Icons.Avalonia;
using SukiUI.Controls;

namespace SukiUI.Theme;

/// <summary>
/// Attached properties for buttons: <c>Icon</c> shows an icon before the button's content and
/// <c>ShowProgress</c> shows a small spinner before it. Both work through the button's
/// ContentTemplate, so they apply to non-control content such as text.
/// </summary>
public static class ButtonExtensions
{
    public static readonly AttachedProperty<object?> IconProperty =
        AvaloniaProperty.RegisterAttached<Button, object?>("Icon", typeof(ButtonExtensions));

    public static readonly AttachedProperty<bool> ShowProgressProperty =
        AvaloniaProperty.RegisterAttached<Button, bool>("ShowProgress", typeof(ButtonExtensions));

    static ButtonExtensions()
    {
        IconProperty.Changed.AddClassHandler<Button>((button, _) => Apply(button));
        ShowProgressProperty.Changed.AddClassHandler<Button>((button, _) => Apply(button));
    }

    public static object? GetIcon(Button element) => element.GetValue(IconProperty);

    public static void SetIcon(Button element, object? value) => element.SetValue(IconProperty, value);

    public static bool GetShowProgress(Button element) => element.GetValue(ShowProgressProperty);

    public static void SetShowProgress(Button element, bool value) => element.SetValue(ShowProgressProperty, value);

    private static void Apply(Button button)
    {
        // A ContentTemplate the app set itself is left alone.
        if (button.ContentTemplate is not null && button.ContentTemplate is not DecoratedContentTemplate) return;

        var icon = GetIcon(button);
        var progress = GetShowProgress(button);
        button.ContentTemplate = icon is null && !progress ? null : new DecoratedContentTemplate(icon, progress);
    }

    private sealed class DecoratedContentTemplate(object? icon, bool progress) : IDataTemplate
    {
        public bool Match(object? data) => true;

        public Control? Build(object? content)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            if (progress)
            {
                panel.Children.Add(new Loading { Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center });
            }

            var iconControl = CreateIcon(icon);
            if (iconControl is not null) panel.Children.Add(iconControl);

            if (content is not null)
            {
                panel.Children.Add(new ContentPresenter { Content = content, VerticalAlignment = VerticalAlignment.Center });
            }
            return panel;
        }

        private static Control? CreateIcon(object? icon)
        {
            switch (icon)
            {
                case null:
                    return null;
                case MaterialIconKind kind:
                    return new MaterialIcon { Kind = kind, VerticalAlignment = VerticalAlignment.Center };
                case MaterialIcon shared:
                    // The markup value is one control instance; each build gets its own copy.
                    return new MaterialIcon
                    {
                        Kind = shared.Kind,
                        Width = shared.Width,
                        Height = shared.Height,
                        VerticalAlignment = VerticalAlignment.Center,
                    };
                case Control control:
                    if (control.Parent is Panel oldPanel) oldPanel.Children.Remove(control);
                    return control;
                default:
                    return new ContentPresenter { Content = icon, VerticalAlignment = VerticalAlignment.Center };
            }
        }
    }
}
