/*
 * Lets a Grid row follow an Expander. Once the attached Expander property is set on a
 * RowDefinition, the row shrinks to Auto height when that expander collapses. It returns to a
 * remembered height when the expander expands. The remembered height is kept in a second, private
 * attached property on the same row, so each row holds its own value.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

internal sealed class ExpanderRowBehavior : AvaloniaObject
{
    public static readonly AttachedProperty<Expander> ExpanderProperty =
        AvaloniaProperty.RegisterAttached<RowDefinition, Expander>("Expander", typeof(ExpanderRowBehavior));

    private static readonly AttachedProperty<GridLength> ExpandedHeightProperty =
        AvaloniaProperty.RegisterAttached<RowDefinition, GridLength>("ExpandedHeight", typeof(ExpanderRowBehavior));

    static ExpanderRowBehavior()
    {
        // Runs whenever the attached value changes on a row, but only an Expander value wires up
        // the handlers below.
        ExpanderProperty.Changed.AddClassHandler<RowDefinition>((row, args) =>
        {
            if (args.NewValue is Expander expander)
            {
                // Save origin row height in variable
                row.SetValue(ExpandedHeightProperty, row.Height);

                // Keeps the remembered height current. An absolute height is stored as is, while
                // Auto or star heights are stored as the row's measured ActualHeight, so a 2* row
                // drawn 150 pixels tall is remembered as 150. The switch to Auto on collapse also
                // passes through this handler.
                EventHandler<AvaloniaPropertyChangedEventArgs> propertyChangedEventHandler =
                    (_, args) =>
                    {
                        if (args.Property == RowDefinition.HeightProperty)
                        {
                            if (row.Height.IsAbsolute)
                            {
                                row.SetValue(ExpandedHeightProperty, row.Height);
                            }
                            else
                            {
                                row.SetValue(ExpandedHeightProperty, new GridLength(row.ActualHeight));
                            }
                        }
                    };
                row.PropertyChanged += propertyChangedEventHandler;

                expander.Collapsed +=
                    (_, args) =>
                    {
                        // Expanded and Collapsed are routed events, so an expander nested inside
                        // this one would also reach this handler. Comparing Source keeps the row
                        // reacting only to its own expander.
                        if (expander == args.Source)
                        {
                            row.Height = GridLength.Auto;
                        }
                    };
                expander.Expanded +=
                    (_, args) =>
                    {
                        if (expander == args.Source)
                        {
                            row.Height = row.GetValue(ExpandedHeightProperty);
                        }
                    };
            }
        });
    }

    public static void SetExpander(RowDefinition row, Expander item) => row.SetValue(ExpanderProperty, item);
    public static Expander GetExpander(RowDefinition row) => row.GetValue(ExpanderProperty);
}
