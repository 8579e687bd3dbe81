/*
 * Builds Avalonia control themes and templates in code rather than markup. BorderTemplates
 * produces a Border around a ContentPresenter whose background follows its templated parent.
 * ControlThemeBuilders gives RevealImageControl a template made of a single ActionBar bound to the
 * control's annotations and composite image. GridTemplate builds ImageComparer2's theme: a grid
 * holding a named ActionBar and a named divider Thumb. The Thumb's template comes from the
 * comparer's DividerTemplate property, which nested class styles swap between two divider visuals,
 * while a separate class toggles the Thumb's visibility.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

public sealed partial class XamlNamespaceProviders
{
    private sealed class BorderTemplates
    {
        /// <summary>
        /// The Background TemplateBinding only resolves when this Border is created inside a
        /// control template, because it reads from the templated parent.
        /// </summary>
        public static object BuildBorder(IServiceProvider serviceProvider)
        {
            var border = new Border
            {
                Child = new ContentPresenter()
            };
            border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            return border;
        }
    }

    private sealed class ControlThemeBuilders
    {
        public static object BuildControlTheme(IServiceProvider serviceProvider)
        {
            // The template factory ignores its parent and name-scope arguments and calls
            // BuildTemplateContent on each template application, so each RevealImageControl gets
            // its own ActionBar.
            return new ControlTheme(typeof(RevealImageControl))
            {
                Setters =
                {
                    new Setter(TemplatedControl.TemplateProperty,
                        new FuncControlTemplate<RevealImageControl>((_, _) => BuildTemplateContent()))
                }
            };
        }

        public static Control BuildTemplateContent()
        {
            var actionBar = new ActionBar();
            // Both TemplateBindings are one-way from the RevealImageControl, so the ActionBar
            // updates whenever the control's Annotations or CompositeImage change.
            actionBar.Bind(ActionBar.AnnotationsProperty, new TemplateBinding(RevealImageControl.AnnotationsProperty));
            actionBar.Bind(ActionBar.ImageSourceProperty, new TemplateBinding(RevealImageControl.CompositeImageProperty));
            return actionBar;
        }
    }

    private sealed partial class GridTemplate
    {
        /// <summary>
        /// These class names are matched by the nested styles in BuildThemeStyles, so adding or
        /// removing them on an ImageComparer2 changes its divider without re-templating.
        /// </summary>
        private const string VerticalClass = "vertical";
        private const string HorizontalClass = "horizontal";
        private const string DividerVisibleClass = "divider";
        private const string ActionBarName = "PART_ActionBar";
        private const string DividerThumbName = "PART_Divider";

        public static object BuildThemeStyles(IServiceProvider serviceProvider)
        {
            return new ControlTheme(typeof(ImageComparer2))
            {
                Setters =
                {
                    new Setter(TemplatedControl.TemplateProperty,
                        new FuncControlTemplate<ImageComparer2>((_, nameScope) => BuildGridContent(nameScope)))
                },
                Children =
                {
                    new Style(x => x.Nesting().Class(VerticalClass))
                    {
                        // The "vertical" class selects the grid-and-ellipse divider from
                        // BuildGridLayout, and "horizontal" selects the one returned by BuildGrid.
                        Setters =
                        {
                            new Setter(ImageComparer2.DividerTemplateProperty,
                                new FuncControlTemplate<Thumb>((_, _) => BuildGridLayout()))
                        }
                    },
                    new Style(x => x.Nesting().Class(HorizontalClass))
                    {
                        Setters =
                        {
                            new Setter(ImageComparer2.DividerTemplateProperty,
                                new FuncControlTemplate<Thumb>((_, _) => (Control)BuildGrid(serviceProvider)))
                        }
                    },
                    new Style(x => x.Nesting().Class(DividerVisibleClass).Template().OfType<Thumb>().Name(DividerThumbName))
                    {
                        Setters = { new Setter(Visual.IsVisibleProperty, true) }
                    },
                    new Style(x => x.Nesting().Not(y => y.Class(DividerVisibleClass)).Template().OfType<Thumb>().Name(DividerThumbName))
                    {
                        // This selector is the exact negation of the one above, so for any
                        // ImageComparer2 only one of these two IsVisible setters applies to
                        // PART_Divider.
                        Setters = { new Setter(Visual.IsVisibleProperty, false) }
                    }
                }
            };
        }

        public static Control BuildGridContent(INameScope nameScope)
        {
            var actionBar = new ActionBar { Name = ActionBarName };
            // Setting Name alone does not make the element findable in the template's name scope,
            // so each part is registered explicitly under the same constant the styles and lookups
            // use.
            nameScope.Register(ActionBarName, actionBar);
            actionBar.Bind(ActionBar.AnnotationsProperty, new TemplateBinding(ImageComparer2.AnnotationsProperty));
            actionBar.Bind(ActionBar.ImageSourceProperty, new TemplateBinding(ImageComparer2.CompositeImageProperty));
            actionBar.Bind(ActionBar.ViewPortProperty, new TemplateBinding(ImageComparer2.ViewPortProperty));

            var thumb = new Thumb { Name = DividerThumbName, Focusable = true };
            nameScope.Register(DividerThumbName, thumb);
            // The Thumb's template is bound rather than set, so the class styles changing
            // DividerTemplate restyle the divider live.
            thumb.Bind(TemplatedControl.TemplateProperty, new TemplateBinding(ImageComparer2.DividerTemplateProperty));

            // Both children sit in the same single grid cell; the Thumb is added last, so it
            // renders above the ActionBar.
            return new Grid
            {
                Children = { actionBar, thumb }
            };
        }

        public static Control BuildGridLayout()
        {
            // The two star rows split the height in half; the top line's bottom margin of 10 and
            // the bottom line's top margin of 10 leave a 20-pixel gap at the centre, matching the
            // 20-by-20 ellipse that spans both rows.
            var grid = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                RowDefinitions =
                {
                    new RowDefinition(1, GridUnitType.Star),
                    new RowDefinition(1, GridUnitType.Star)
                },
                Children =
                {
                    new Border
                    {
                        [Grid.RowProperty] = 0,
                        Background = new ImmutableSolidColorBrush(0x88BBBBBB),
                        Cursor = new Cursor(StandardCursorType.SizeWestEast),
                        Width = 2,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Stretch,
                        Margin = new Thickness(0, 0, 0, 10)
                    },
                    new Border
                    {
                        [Grid.RowProperty] = 1,
                        Background = new ImmutableSolidColorBrush(0x88BBBBBB),
                        Cursor = new Cursor(StandardCursorType.SizeWestEast),
                        Width = 2,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Stretch,
                        Margin = new Thickness(0, 10, 0, 0)
                    },
                    new Ellipse
                    {
                        [Grid.RowSpanProperty] = 2,
                        Width = 20,
                        Height = 20,
                        Stroke = new ImmutableSolidColorBrush(0x88BBBBBB),
                        StrokeThickness = 1,
                        Cursor = new Cursor(StandardCursorType.SizeWestEast),
                        Fill = new ImmutableSolidColorBrush(0x88FFFFFF),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                }
            };
            // Left and top alignment stop the grid from stretching, so its height comes only from
            // this binding to the ancestor ImageComparer2's ViewPort.Height, and its width from
            // the 20-pixel ellipse.
            grid.Bind(Layoutable.HeightProperty, new Binding("ViewPort.Height")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ImageComparer2)
                }
            });
            return grid;
        }
    }
}
