/*
 * Headless UI tests that drive a shown ActionBar through simulated pointer and key input on its
 * window, then check the annotation objects the bar records. The nested Viewer builds a 100x100
 * single-colour image, shows it in a 1000x300 window and turns image coordinates into window
 * coordinates via the AnnotationLayer and the ImageBox, so each gesture lands on a known image
 * pixel. Draw sets a tool, runs a gesture, flushes the dispatcher and returns the newest
 * annotation. Other tests call commands on the bar directly (zoom, clear, pop-out, export render).
 * Two plain tests check stream round-tripping and the angle and polygon measurement maths.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;

/// <summary>
/// The viewer action bar and its annotation layer, driven through the window's pointer and keys.
/// </summary>
public class AnnotationTests
{
    /// <summary>
    /// Every pixel of the test image has this colour, so any pixel read back from the viewer or an
    /// export can be compared with it.
    /// </summary>
    private static readonly Color Background = Color.FromRgb(200, 100, 50);

    /// <summary>An ActionBar showing a 100x100 one-colour image in a shown window.</summary>
    private sealed class Viewer
    {
        public readonly Window Window;
        public readonly ActionBar Bar;
        public readonly Bitmap Image;

        public Viewer()
        {
            // Alpha is 255 in Background, so premultiplied and straight alpha give the same bytes.
            var image = new WriteableBitmap(new PixelSize(100, 100), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
            using (var buffer = image.Lock())
            {
                var pixels = new int[100 * 100];
                // On a little-endian host, the packed ARGB value from ToUInt32 lies in memory as
                // B, G, R, A, which is the byte order Bgra8888 expects. The unchecked cast keeps
                // the bit pattern when the top (alpha) bit is set.
                Array.Fill(pixels, unchecked((int)Background.ToUInt32()));
                // The row stride is taken to be 100 * 4 bytes, so the whole int array is copied
                // contiguously into the locked buffer.
                System.Runtime.InteropServices.Marshal.Copy(pixels, 0, buffer.Address, pixels.Length);
            }

            Image = image;
            Bar = new ActionBar { ImageSource = image, Annotations = new List<IAnnotation>() };
            Window = new Window { Width = 1000, Height = 300, Content = Bar };
            // Rendering one frame after Show gives the layout real sizes, so At can translate
            // points before any input is sent.
            Window.Show();
            Window.CaptureRenderedFrame();
        }

        /// <summary>
        /// Single throws unless exactly one AnnotationLayer is in the bar's visual tree, which
        /// makes a missing or duplicated layer fail the test.
        /// </summary>
        public AnnotationLayer Layer => Bar.GetVisualDescendants().OfType<AnnotationLayer>().Single();

        /// <summary>Window position of an image point, a quarter pixel inside its pixel.</summary>
        public Point At(double x, double y) =>
            Bar.ImageBox.TranslatePoint(Layer.ToScreenPoint(x + 0.25, y + 0.25, false), Window)!.Value;

        /// <summary>
        /// A press and release at the same image point, with no move in between.
        /// </summary>
        public void Click(double x, double y)
        {
            Window.MouseDown(At(x, y), MouseButton.Left);
            Window.MouseUp(At(x, y), MouseButton.Left);
        }

        /// <summary>
        /// Only one intermediate move is sent, so the tools must take the release point as the end
        /// of the shape.
        /// </summary>
        public void Drag(double x1, double y1, double x2, double y2)
        {
            Window.MouseDown(At(x1, y1), MouseButton.Left);
            Window.MouseMove(At(x2, y2));
            Window.MouseUp(At(x2, y2), MouseButton.Left);
        }

        /// <summary>
        /// T is the annotation type the tool is expected to produce. Assert.IsType fails if the
        /// last annotation has another type.
        /// </summary>
        public T Draw<T>(AnnotationKind tool, Action<Viewer> gesture)
        {
            Bar.ToolMode = tool;
            gesture(this);
            // Runs the dispatcher jobs queued by the gesture, so that work posted to the UI thread
            // has finished before ToolMode and Annotations are read.
            Dispatcher.UIThread.RunJobs();
            // A committed shape hands the bar back to the Info tool.
            Assert.Equal(AnnotationKind.Info, Bar.ToolMode);
            return Assert.IsType<T>(Bar.Annotations.Last());
        }
    }

    [AvaloniaFact]
    public void Line_tool_draws_a_line_between_press_and_release()
    {
        var line = new Viewer().Draw<LineAnnotation2>(AnnotationKind.Line, v => v.Drag(10, 10, 13, 14));

        Assert.Equal(new Point(10, 10), line.StartPoint);
        Assert.Equal(new Point(13, 14), line.EndPoint);
    }

    [AvaloniaFact]
    public void Rectangle_tool_draws_between_press_and_release()
    {
        var rectangle = new Viewer().Draw<ConnectorAnnotation>(AnnotationKind.Rectangle, v => v.Drag(10, 10, 13, 14));

        Assert.Equal(new Point(10, 10), rectangle.P1);
        Assert.Equal(new Point(13, 14), rectangle.P2);
    }

    [AvaloniaFact]
    public void Circle_tool_takes_the_rounded_distance_as_radius()
    {
        // From (10,10) to (13,14) the offsets are 3 and 4, so the distance is exactly 5 and the
        // radius needs no rounding.
        var circle = new Viewer().Draw<CircleAnnotation>(AnnotationKind.Circle, v => v.Drag(10, 10, 13, 14));

        Assert.Equal(new Point(10, 10), circle.Center);
        Assert.Equal(5, circle.Radius);
    }

    [AvaloniaFact]
    public void Angle_tool_places_three_points_and_measures_the_angle_at_the_vertex()
    {
        var viewer = new Viewer();
        // The three clicks give the first arm end, then the vertex, then the second arm end.
        var angle = viewer.Draw<LineAnnotation>(AnnotationKind.Angle, v =>
        {
            v.Click(14, 10);
            v.Click(10, 10);
            v.Click(14, 13);
        });

        Assert.Equal((new Point(14, 10), new Point(10, 10), new Point(14, 13)), (angle.P1, angle.Vertex, angle.P2));
        var tool = new AngleMeasureTool(viewer.Layer, angle);
        // The arms from the vertex are (4,0) and (4,3), so the angle is atan(3/4), about 36.87
        // degrees, compared to two decimal places.
        Assert.Equal(36.87, tool.GetSweepAngle(angle.P1, angle.Vertex, angle.P2), 2);
    }

    [AvaloniaFact]
    public void Polygon_tool_adds_a_vertex_per_click_and_closes_on_enter()
    {
        var viewer = new Viewer();
        var polygon = viewer.Draw<ColorPointAnnotation>(AnnotationKind.Polygon, v =>
        {
            v.Click(10, 10);
            v.Click(14, 10);
            v.Click(14, 13);
            v.Window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        });

        // The polygon stays open through three clicks and is committed only by Enter, which is why
        // Draw's Info check passes only after the key press.
        Assert.Equal([new Point(10, 10), new Point(14, 10), new Point(14, 13)], polygon.Points);
    }

    [AvaloniaFact]
    public void Changing_the_tool_mid_shape_drops_the_unfinished_shape()
    {
        var viewer = new Viewer();
        viewer.Bar.ToolMode = AnnotationKind.Polygon;
        viewer.Click(10, 10);
        viewer.Click(14, 10);
        // Switching tools before Enter leaves Annotations empty, so an unfinished polygon is never
        // committed.
        viewer.Bar.ToolMode = AnnotationKind.Line;

        Assert.Empty(viewer.Bar.Annotations);
    }

    [AvaloniaFact]
    public void Text_tool_places_typed_text_and_commits_on_enter()
    {
        var text = new Viewer().Draw<TextAnnotation>(AnnotationKind.Text, v =>
        {
            v.Click(10, 10);
            v.Window.KeyTextInput("Hi");
            v.Window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        });

        Assert.Equal("Hi", text.Content);
        Assert.Equal(new Point(10, 10), text.Position);
    }

    [AvaloniaFact]
    public void Edit_moves_an_anchor_and_keeps_the_other()
    {
        var viewer = new Viewer();
        var line = viewer.Draw<LineAnnotation2>(AnnotationKind.Line, v => v.Drag(10, 10, 40, 50));

        viewer.Bar.ToolMode = AnnotationKind.Edit;
        // The press lands on the line's end anchor at (40,50), so only EndPoint follows the drag.
        viewer.Drag(40, 50, 70, 90);

        Assert.Equal(new Point(10, 10), line.StartPoint);
        Assert.Equal(new Point(70, 90), line.EndPoint);
    }

    [AvaloniaFact]
    public void Colour_tool_gives_the_clicked_shape_the_bar_colours_and_delete_removes_it()
    {
        var viewer = new Viewer();
        var line = viewer.Draw<LineAnnotation2>(AnnotationKind.Line, v => v.Drag(10, 10, 40, 50));

        viewer.Bar.AnnotationStrokeColor = Colors.Red;
        viewer.Bar.ToolMode = AnnotationKind.Color;
        // The click lands on the line's end point, which counts as hitting the shape for the Color
        // tool.
        viewer.Click(40, 50);
        Assert.Equal(Colors.Red, line.StrokeColor);

        viewer.Bar.ToolMode = AnnotationKind.Delete;
        viewer.Click(40, 50);
        Assert.Empty(viewer.Bar.Annotations);
    }

    [AvaloniaFact]
    public void Info_tool_draws_nothing_and_clear_empties_the_layer()
    {
        var viewer = new Viewer();
        // The bar starts in the Info tool, so this drag must not create a shape.
        viewer.Drag(10, 10, 40, 50);
        Assert.Empty(viewer.Bar.Annotations);

        viewer.Draw<LineAnnotation2>(AnnotationKind.Line, v => v.Drag(10, 10, 40, 50));
        viewer.Bar.ClearAnnotationsCommand!.Execute(null);
        Assert.Empty(viewer.Bar.Annotations);
    }

    /// <summary>
    /// A plain Fact with no headless UI, since saving and loading go through a stream only.
    /// </summary>
    [Fact]
    public void Exported_annotations_import_back_equal()
    {
        var annotations = new List<IAnnotation>
        {
            new LineAnnotation2 { StartPoint = new Point(1, 2), EndPoint = new Point(3, 4), StrokeColor = Colors.Red },
            new ConnectorAnnotation { P1 = new Point(5, 6), P2 = new Point(7, 8) },
            new CircleAnnotation { Center = new Point(9, 9), Radius = 4 },
            new LineAnnotation { P1 = new Point(4, 0), Vertex = new Point(0, 0), P2 = new Point(4, 3) },
            new ColorPointAnnotation { Points = [new Point(0, 0), new Point(4, 0), new Point(4, 3)] },
            new TextAnnotation { Content = "note", FontSize = 12, Position = new Point(2, 3) },
        };

        using var stream = StreamSerializer.SaveToStream(annotations);
        stream.Position = 0;

        // Equality of the two lists relies on the annotation types comparing by value, as a loaded
        // list holds new instances.
        Assert.Equal(annotations, StreamSerializer.LoadFromStream(stream));
        // The same test checks that the processor factory rejects a type name it does not know by
        // throwing a plain Exception.
        Assert.Throws<Exception>(() => ProcessorFactory.CreateProcessor("unknown"));
    }

    [AvaloniaFact]
    public void Zoom_buttons_set_actual_size_and_fit()
    {
        var viewer = new Viewer();

        viewer.Bar.ZoomToFitCommand!.Execute(null);
        // The 100x100 image in a 1000x300 window does not fit at exactly 100, so the fit zoom must
        // differ from it.
        Assert.NotEqual(100, viewer.Bar.ImageBox.Zoom);

        viewer.Bar.ZoomTo100Command!.Execute(null);
        Assert.Equal(100, viewer.Bar.ImageBox.Zoom);
    }

    [AvaloniaFact]
    public void Pointer_readout_shows_the_image_position_and_its_colour()
    {
        var viewer = new Viewer();

        // The readout counts pixels from one unit inside the viewport's edge.
        viewer.Window.MouseMove(viewer.At(21, 31));

        Assert.Equal(new Point(20, 30), viewer.Bar.ImagePosition);
        Assert.Equal(Background, Assert.IsAssignableFrom<ISolidColorBrush>(viewer.Bar.PointerOverBrush).Color);
    }

    [AvaloniaFact]
    public void Pop_out_opens_a_window_showing_the_image()
    {
        var viewer = new Viewer();
        Window? opened = null;
        // The class handler catches any Window that opens, and disposing the subscription at the
        // end of the test removes it again.
        using var _ = Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (s, _) => opened = (Window)s!);

        viewer.Bar.PopOutImageCommand!.Execute(null);
        // Rendering a frame builds the new window's visual tree, so the ActionBar inside it can be
        // found.
        opened!.CaptureRenderedFrame();

        var popOut = opened.GetVisualDescendants().OfType<ActionBar>().Single();
        Assert.Same(viewer.Image, popOut.ImageSource);
        // The bar in the opened window shows the same bitmap instance and hides its own pop-out
        // button.
        Assert.False(popOut.ShowPopOutImage);
    }

    [AvaloniaFact]
    public void Exported_image_has_the_annotations_drawn_in()
    {
        var viewer = new Viewer();
        // A 4-pixel-thick horizontal line across row 50, from x 10 to 90.
        viewer.Bar.Annotations.Add(new LineAnnotation2 { StartPoint = new Point(10, 50), EndPoint = new Point(90, 50), StrokeColor = Colors.Blue, StrokeThickness = 4 });

        var exported = viewer.Bar.RenderWithAnnotations()!;

        Assert.Equal(viewer.Image.PixelSize, exported.PixelSize);
        // (50,50) lies on the line, while (50,20) lies 30 rows above it and must keep the
        // background colour.
        Assert.Equal(Colors.Blue, exported.GetPixelColor(50, 50));
        Assert.Equal(Background, exported.GetPixelColor(50, 20));
    }

    [AvaloniaFact]
    public void Annotations_button_opens_the_flyout()
    {
        var viewer = new Viewer();
        var button = viewer.Bar.GetVisualDescendants().OfType<Button>().Single(b => b.Name == EmbeddedStrings.Lookup(-628551249));

        // (5,5) is a point inside the button, translated into window coordinates for the press and
        // release.
        viewer.Window.MouseDown(button.TranslatePoint(new Point(5, 5), viewer.Window)!.Value, MouseButton.Left);
        viewer.Window.MouseUp(button.TranslatePoint(new Point(5, 5), viewer.Window)!.Value, MouseButton.Left);

        var flyout = Assert.IsType<Flyout>(viewer.Bar.Resources[EmbeddedStrings.Lookup(-628551234)]);
        Assert.True(flyout.IsOpen);
        // Out of reach of the licence (no MainView3 here, as in the pop-out window), no tool can be used.
        Assert.DoesNotContain(((Control)flyout.Content!).GetVisualDescendants().OfType<Button>(), b => b.IsEffectivelyEnabled);
    }

    [AvaloniaFact]
    public void Measurements_rest_on_sweep_angle_and_shoelace_rules()
    {
        // The layer is bare and never shown, which is enough for the measurement maths.
        var layer = new AnnotationLayer();
        var angle = new AngleMeasureTool(layer, new LineAnnotation());
        // The sweep runs from the first arm to the second, so swapping the arms gives the rest of
        // the full turn.
        Assert.Equal(90, angle.GetSweepAngle(new Point(1, 0), new Point(0, 0), new Point(0, 1)), 6);
        Assert.Equal(270, angle.GetSweepAngle(new Point(0, 1), new Point(0, 0), new Point(1, 0)), 6);

        // A 3-4-5 right triangle, once in each winding direction; the shoelace sum changes sign
        // with the winding, and the area must be 6 both times.
        var clockwise = new PolygonDrawTool(layer, new ColorPointAnnotation { Points = [new Point(0, 0), new Point(4, 0), new Point(4, 3)] });
        var counterClockwise = new PolygonDrawTool(layer, new ColorPointAnnotation { Points = [new Point(4, 3), new Point(4, 0), new Point(0, 0)] });
        Assert.Equal(6, clockwise.GetArea());
        Assert.Equal(6, counterClockwise.GetArea());
        // The perimeter is 4 + 3 + 5 = 12, with the closing edge from (4,3) back to (0,0)
        // included.
        Assert.Equal(12, clockwise.GetPerimeter());
    }
}
