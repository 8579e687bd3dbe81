/*
 * Tests the image-difference pipeline on small synthetic BGRA images. Image builds a gray UMat
 * with coloured rectangles, Changed reduces two images to a 0/255 mask of differing pixels, and
 * NextImage polls a StaticImageProcessor until it publishes a new image. The view tests connect
 * two documents through ComparePageOrchestrator to a SourceSelectionViewModel2 whose Source
 * redraws whenever the documents or BackgroundSettingsViewModel change. The other tests call
 * ImageProcessing and ImageProcessor directly to check the tolerance rule, the size check and the
 * outline boxes, and one test binds the settings view model to its panel.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DryIoc;
using OpenCvSharp;
using Xunit;

public class DifferenceTests
{
    /// <summary>
    /// The common gray background; in a four-channel Scalar the last value is alpha, so the
    /// background is opaque.
    /// </summary>
    static readonly Scalar Gray = new(90, 90, 90, 255);

    /// <summary>
    /// Regions are painted in order on a CPU Mat and then copied into a UMat, because the
    /// processors under test take UMat inputs.
    /// </summary>
    static UMat Image(int width, int height, params (Rect Region, Scalar Color)[] regions)
    {
        using var mat = new Mat(height, width, MatType.CV_8UC4, Gray);
        foreach (var (region, color) in regions)
            mat[region].SetTo(color);
        var image = new UMat();
        mat.CopyTo(image);
        return image;
    }

    /// <summary>Pixels where the two images differ, as 0/255.</summary>
    static Mat Changed(UMat a, UMat b)
    {
        using var diff = new UMat();
        Cv2.Absdiff(a, b, diff);
        using var mat = diff.GetMat(AccessFlag.READ);
        var channels = mat.Split();
        var any = new Mat();
        // Taking the maximum over the four per-channel differences gives one byte per pixel that
        // is non-zero if any channel changed.
        Cv2.Max(channels[0], channels[1], any);
        Cv2.Max(any, channels[2], any);
        Cv2.Max(any, channels[3], any);
        // Threshold 0 with Binary maps every value above 0 to 255 and leaves 0 as 0.
        Cv2.Threshold(any, any, 0, 255, ThresholdTypes.Binary);
        return any;
    }

    /// <summary>
    /// Polls every 10 ms for at most 3000 rounds (30 s) until StaticImage is non-null and is no
    /// longer the same reference as previous, meaning that a redraw has been published.
    /// </summary>
    static async Task<UMat> NextImage(StaticImageProcessor view, UMat? previous)
    {
        for (var i = 0; i < 3000 && (view.StaticImage is null || view.StaticImage == previous); i++)
            await Task.Delay(10);
        Assert.NotNull(view.StaticImage);
        return view.StaticImage!;
    }

    [AvaloniaFact]
    public async Task Difference_view_marks_the_changed_region_and_follows_its_settings()
    {
        var strong = new Rect(10, 8, 20, 12);
        var faint = new Rect(40, 30, 10, 8);
        using var first = Image(64, 48);
        // Scalars are in BGRA order: the strong region raises red from 90 to 200 (a change of
        // 110), and the faint region raises each colour channel by 40.
        using var second = Image(64, 48, (strong, new Scalar(90, 90, 200, 255)), (faint, new Scalar(130, 130, 130, 255)));
        var documents = new ComparePageOrchestrator();
        var settings = new BackgroundSettingsViewModel();
        var owner = new SourceSelectionViewModel2(settings, ShellApplication.GetAppHost().GetContainer().Resolve<IDialogService>(), documents,
            (image, path, type) => new StaticImageProcessor(image, path, type));
        // The processor-creating delegate passed to the view model is what makes Source a
        // StaticImageProcessor.
        var view = (StaticImageProcessor)owner.Source!;

        await documents.SetActiveDocument(new StaticImageProcessor(first, "1", string.Empty));
        await documents.SetDefaultDocument(new StaticImageProcessor(second, "2", string.Empty));
        var shown = await NextImage(view, null);

        // Drawn over source 1: only the two changed regions differ from it.
        using var expected = new Mat(48, 64, MatType.CV_8UC1, Scalar.All(0));
        expected[strong].SetTo(255);
        expected[faint].SetTo(255);
        using (var marked = Changed(shown, first))
            Assert.Equal(0, Cv2.CountNonZero(marked ^ expected));

        // A 40-level change is below 20 % tolerance (51 levels) and drops out.
        settings.Tolerance = 20;
        shown = await NextImage(view, shown);
        expected[faint].SetTo(0);
        using (var marked = Changed(shown, first))
            Assert.Equal(0, Cv2.CountNonZero(marked ^ expected));

        // Row 12, column 15 lies inside the strong rectangle (x 10 to 29, y 8 to 19), so this
        // pixel carries the highlight colour.
        var magenta = shown.GetMat(AccessFlag.READ).At<Vec4b>(12, 15);
        settings.HighlightColor = Colors.Lime;
        shown = await NextImage(view, shown);
        Assert.NotEqual(magenta, shown.GetMat(AccessFlag.READ).At<Vec4b>(12, 15));

        // Transparent background mode shows only the mask.
        settings.SelectedBackgroundModeIndex = 2;
        shown = await NextImage(view, shown);
        using var shownMat = shown.GetMat(AccessFlag.READ);
        // Lime in BGRA is (0,255,0,255), so the new highlight colour shows at the marked pixel.
        Assert.Equal(new Vec4b(0, 255, 0, 255), shownMat.At<Vec4b>(12, 15));
        // Item3 is alpha; (2,2) lies outside both regions, so it is transparent in this mode.
        Assert.Equal(0, shownMat.At<Vec4b>(2, 2).Item3);
    }

    [AvaloniaFact]
    public async Task Sources_of_different_sizes_clear_the_difference_and_tell_the_user()
    {
        using var first = Image(64, 48);
        using var second = Image(64, 48, (new Rect(10, 8, 20, 12), new Scalar(90, 90, 200, 255)));
        using var smaller = Image(40, 30);
        var errors = new List<string?>();
        var documents = new ComparePageOrchestrator();
        var settings = new BackgroundSettingsViewModel();
        // The ExportTests Dialogs wrapper records the details of each message box into errors, so
        // each failure can be counted.
        var owner = new SourceSelectionViewModel2(settings, new ExportTests.Dialogs(ShellApplication.GetAppHost().GetContainer().Resolve<IDialogService>(), errors), documents,
            (image, path, type) => new StaticImageProcessor(image, path, type));
        var view = (StaticImageProcessor)owner.Source!;
        await documents.SetActiveDocument(new StaticImageProcessor(first, "1", string.Empty));
        await documents.SetDefaultDocument(new StaticImageProcessor(second, "2", string.Empty));
        await NextImage(view, null);

        // Source 2 replaced by a smaller image, then a setting changed: each redraw fails, is
        // told, and leaves no earlier difference on screen.
        await documents.SetDefaultDocument(new StaticImageProcessor(smaller, "2", string.Empty));
        // Waits up to 30 s for the first failure to be reported.
        for (var i = 0; i < 3000 && errors.Count < 1; i++)
            await Task.Delay(10);
        Assert.Single(errors);
        // A null StaticImage shows that the earlier difference is cleared, not left on screen.
        Assert.Null(view.StaticImage);

        settings.Tolerance = 20;
        for (var i = 0; i < 3000 && errors.Count < 2; i++)
            await Task.Delay(10);
        Assert.Equal(2, errors.Count);
        Assert.Null(view.StaticImage);
    }

    [Fact]
    public async Task Mask_rules()
    {
        var region = new Rect(4, 4, 8, 8);
        using var first = Image(16, 16);
        async Task<int> Marked(UMat second, int tolerance)
        {
            // A tolerance of 20 percent is 255 * 0.2 = 51 levels.
            using var mask = await ImageProcessing.ProcessImageAsync(first, second, null!, Colors.White, Colors.Black, null, tolerance, false, default);
            using var gray = new UMat();
            Cv2.CvtColor(mask, gray, ColorConversionCodes.BGRA2GRAY);
            // After converting to gray, a pixel counts as marked when its gray value is non-zero.
            return Cv2.CountNonZero(gray);
        }

        // Tolerance 20 % is 51 levels: a change of exactly 51 is kept out, 52 is marked.
        using var at = Image(16, 16, (region, new Scalar(141, 90, 90, 255)));
        // 141 - 90 = 51 is exactly at the tolerance, and 142 - 90 = 52 is above it; the 8x8 region
        // gives 64 marked pixels.
        using var above = Image(16, 16, (region, new Scalar(142, 90, 90, 255)));
        Assert.Equal(0, await Marked(at, 20));
        Assert.Equal(64, await Marked(above, 20));

        using var same = Image(16, 16);
        Assert.Equal(0, await Marked(same, 0));

        using var larger = Image(20, 16);
        // A 20x16 image against a 16x16 one must be rejected with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => Marked(larger, 10));
    }

    [Fact]
    public async Task Outlines_box_the_changed_region_only()
    {
        var region = new Rect(20, 30, 30, 20);
        using var first = Image(100, 80);
        using var second = Image(100, 80, (region, new Scalar(200, 100, 100, 255)));

        using var boxed = await ImageProcessor.ProcessAsync(first, second, null!, Colors.Red, null, Colors.Black, null, 10, default);
        using var boxedMat = boxed.GetMat(AccessFlag.READ);
        using var red = new Mat();
        // InRange with equal bounds keeps only pixels that are exactly opaque pure red in BGRA,
        // meaning the outline colour.
        Cv2.InRange(boxedMat, new Scalar(0, 0, 255, 255), new Scalar(0, 0, 255, 255), red);
        var box = Cv2.BoundingRect(red);
        // The box must contain the changed region but be less than 10 pixels wider and taller, so
        // it outlines that region alone. The box text is the failure message.
        Assert.True(box.Contains(region) && box.Width < region.Width + 10 && box.Height < region.Height + 10, box.ToString());
        // (5,5) is far from the region and shows the black background colour.
        Assert.Equal(new Vec4b(0, 0, 0, 255), boxedMat.At<Vec4b>(5, 5));

        using var same = await ImageProcessor.ProcessAsync(first, first, null!, Colors.Red, null, Colors.Black, null, 10, default);
        using var sameMat = same.GetMat(AccessFlag.READ);
        using var sameRed = new Mat();
        Cv2.InRange(sameMat, new Scalar(0, 0, 255, 255), new Scalar(0, 0, 255, 255), sameRed);
        // Identical inputs produce no red pixels, so no outline is drawn.
        Assert.Equal(0, Cv2.CountNonZero(sameRed));
    }

    [AvaloniaFact]
    public void Colour_settings_panel_binds_its_view_model()
    {
        var settings = new BackgroundSettingsViewModel();
        var window = new Avalonia.Controls.Window { Content = new ColorSettingsControl { DataContext = settings } };
        window.Show();
        Dispatcher.UIThread.RunJobs();

        var sliders = window.GetVisualDescendants().OfType<Slider>().ToList();
        // Only the last slider on the panel is bound to Tolerance; SetCurrentValue changes its
        // value while keeping the binding.
        sliders[^1].SetCurrentValue(RangeBase.ValueProperty, 33d);
        window.GetVisualDescendants().OfType<ComboBox>().First().SelectedIndex = 1;
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(33, settings.Tolerance);
        // Index 1 of the first combo box is the source background mode, and the first slider must
        // stay visible in that mode.
        Assert.True(settings.IsSourceBackgroundMode);
        Assert.True(sliders[0].IsEffectivelyVisible);
        window.Close();
    }
}
