// Stand-in for the SukiUI package (not served by any registry here), written from the project's calls.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace SukiUI.Theme;

/// <summary>Attached <c>Unit</c>: a unit label (for example "px") shown inside a NumericUpDown, right of the number.</summary>
public static class NumericUpDownExtensions
{
    public static readonly AttachedProperty<string?> UnitProperty =
        AvaloniaProperty.RegisterAttached<NumericUpDown, string?>("Unit", typeof(NumericUpDownExtensions));

    static NumericUpDownExtensions()
    {
        UnitProperty.Changed.AddClassHandler<NumericUpDown>((box, e) => Apply(box, e.NewValue as string));
    }

    public static string? GetUnit(NumericUpDown element) => element.GetValue(UnitProperty);

    public static void SetUnit(NumericUpDown element, string? value) => element.SetValue(UnitProperty, value);

    private static void Apply(NumericUpDown box, string? unit)
    {
        if (string.IsNullOrEmpty(unit))
        {
            if (box.InnerRightContent is TextBlock { Tag: UnitTag }) box.InnerRightContent = null;
            return;
        }

        if (box.InnerRightContent is TextBlock { Tag: UnitTag } label)
        {
            label.Text = unit;
            return;
        }

        box.InnerRightContent = new TextBlock
        {
            Tag = UnitTag,
            Text = unit,
            Opacity = 0.65,
            Margin = new Thickness(2, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12,
        };
    }

    private const string UnitTag = "SukiUI.Unit";
}
