/*
 * Lets a grid column follow an Expander. Setting the attached Expander property on a
 * ColumnDefinition saves the column's width in a private attached property. The column then
 * shrinks to Auto while the expander is collapsed and gets the saved width back when it expands,
 * and a width listener keeps the saved value current.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;

/// <summary>
/// A <see cref="ColumnDefinition"/> attached property API for columns that contain an <see cref="Expander"/> control
/// </summary>
internal sealed class ExpanderColumnBehavior : AvaloniaObject {
    public static readonly AttachedProperty<Expander?> ExpanderProperty =
        AvaloniaProperty.RegisterAttached<ColumnDefinition, Expander?>("ExpanderColumn", typeof(ExpanderColumnBehavior), null, false, BindingMode.OneWay);

    /// <summary>
    /// Holds the width to restore on expand, kept per column so that each column tracks its own
    /// expander.
    /// </summary>
    private static readonly AttachedProperty<GridLength> Width2Property =
        AvaloniaProperty.RegisterAttached<ColumnDefinition, GridLength>("Width2", typeof(ExpanderColumnBehavior), default, false, BindingMode.OneWay);

    static ExpanderColumnBehavior() {
        ExpanderProperty.Changed.AddClassHandler<ColumnDefinition>((column, args) => {
            if (args.NewValue is Expander expander) {
                SetWidth2(column, column.Width);

                if (!expander.IsExpanded) {
                    // This runs before the width listener below is attached, so switching to Auto
                    // here does not overwrite the width saved just above.
                    column.Width = GridLength.Auto;
                }

                column.PropertyChanged += (_, propertyArgs) => {
                    if (propertyArgs.Property == ColumnDefinition.WidthProperty) {
                        if (column.Width.IsAbsolute) {
                            SetWidth2(column, column.Width);
                        } else {
                            // Auto and star widths are saved as the column's current ActualWidth;
                            // a later collapse to Auto also passes through here.
                            SetWidth2(column, new GridLength(column.ActualWidth));
                        }
                    }
                };

                expander.Collapsed += (sender, routedEventArgs) => {
                    // Collapsed and Expanded are routed events, so this source check keeps a
                    // nested Expander's events from resizing this column.
                    if (sender is Expander source && Equals(source, routedEventArgs.Source)) {
                        column.Width = GridLength.Auto;
                    }
                };

                expander.Expanded += (sender, routedEventArgs) => {
                    if (sender is Expander source && Equals(source, routedEventArgs.Source)) {
                        column.Width = GetWidth2(column);
                    }
                };
            }
        });
    }

    public static void SetExpander(ColumnDefinition element, Expander? value) => element.SetValue(ExpanderProperty, value);

    public static Expander? GetExpander(ColumnDefinition element) => element.GetValue(ExpanderProperty);

    private static void SetWidth2(ColumnDefinition element, GridLength value) => element.SetValue(Width2Property, value);

    private static GridLength GetWidth2(ColumnDefinition element) => element.GetValue(Width2Property);
}
