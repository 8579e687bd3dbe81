/*
 * Wrappers that each fix one target property and send the value through Apply. The Apply variants
 * use LocalValue priority, the Assign variants let the caller choose the priority, and the Bind
 * variants accept only a binding.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;

/// <summary>
/// Puts markup-extension results on control properties the way compiled XAML does: a binding is
/// bound, UnsetValue (a static resource that resolves later) clears the property, and any other
/// value is set.
/// </summary>
internal static class BindingHelpers
{
    public static void ApplyTextBlockText(TextBlock target, object value) =>
        Apply(target, TextBlock.TextProperty, value, BindingPriority.LocalValue);

    public static void ApplyContent(ContentControl target, object value) =>
        Apply(target, ContentControl.ContentProperty, value, BindingPriority.LocalValue);

    public static void ApplyToolTip(Control target, object value) =>
        Apply(target, ToolTip.TipProperty, value, BindingPriority.LocalValue);

    public static void ApplyHeight(Layoutable target, object value) =>
        Apply(target, Layoutable.HeightProperty, value, BindingPriority.LocalValue);

    public static void ApplyWidth(Layoutable target, object value) =>
        Apply(target, Layoutable.WidthProperty, value, BindingPriority.LocalValue);

    /// <summary>
    /// Unlike ApplyHeight, the caller chooses the priority, for example a style-level value that a
    /// local value can later override.
    /// </summary>
    public static void AssignHeight(Layoutable target, BindingPriority priority, object value) =>
        Apply(target, Layoutable.HeightProperty, value, priority);

    public static void AssignWidth(Layoutable target, BindingPriority priority, object value) =>
        Apply(target, Layoutable.WidthProperty, value, priority);

    public static void BindToolTip(Control target, BindingBase binding) =>
        target.Bind(ToolTip.TipProperty, binding);

    public static void BindButtonCommandParameter(Button target, BindingBase binding) =>
        target.Bind(Button.CommandParameterProperty, binding);

    /// <summary>
    /// A binding goes to Bind, which takes no priority, so the priority argument matters only for
    /// plain values passed to SetValue.
    /// </summary>
    private static void Apply(AvaloniaObject target, AvaloniaProperty property, object value, BindingPriority priority)
    {
        if (value is BindingBase binding)
        {
            target.Bind(property, binding);
        }
        else
        {
            target.SetValue(property, value, priority);
        }
    }
}
