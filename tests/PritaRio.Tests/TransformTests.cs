/*
 * Tests each transform step using the container's transform factories and the document's own
 * pipeline. Add resolves the step of one type, binds it to the document and appends it to
 * Transforms, and the order of that list is the order the pipeline runs in. Output then loads the
 * document, fails on any pipeline error and returns a copy of the result. Expected pixels come
 * from Pixel and the known pattern. OpenCV's At takes row before column, so At(2, 0) means x 0, y
 * 2. The later tests drive the transform editor's commands and views, including its menus, a
 * settings dialog and a mouse drag on the crop preview.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Messaging;
using DryIoc;
using OpenCvSharp;
using Xunit;

/// <summary>
/// The per-source transform steps, created by the factories the editor is given and run by the
/// document's own pipeline on a 40x30 image whose pixel (x, y) is (B 5x, G 5y, R 200, A 255).
/// </summary>
public class TransformTests
{
    /// <summary>
    /// border sets how many pixels along each edge get alpha 0. With border 3 the opaque block runs
    /// from (3, 3) to (36, 26), which is 34x24. Blue peaks at 5 * 39 = 195 and green at 5 * 29 =
    /// 145, so every value fits in a byte.
    /// </summary>
    private static Mat Pattern(int border = 0)
    {
        var mat = new Mat(30, 40, MatType.CV_8UC4);
        for (var y = 0; y < 30; y++)
            for (var x = 0; x < 40; x++)
                mat.Set(y, x, new Vec4b((byte)(5 * x), (byte)(5 * y), 200, (byte)(x < border || y < border || x >= 40 - border || y >= 30 - border ? 0 : 255)));
        return mat;
    }

    private static StaticImageProcessor Document(int border = 0)
    {
        using var mat = Pattern(border);
        return Document(mat);
    }

    /// <summary>
    /// CopyTo gives the UMat its own data, so the caller may dispose the Mat afterwards.
    /// </summary>
    private static StaticImageProcessor Document(Mat mat)
    {
        var image = new UMat();
        mat.CopyTo(image);
        return new StaticImageProcessor(image, "test.png", "image/png");
    }

    private static Vec4b Pixel(int x, int y) => new((byte)(5 * x), (byte)(5 * y), 200, 255);

    private static T Add<T>(IDocumentItem document) where T : Transform
    {
        // Calls every registered factory and keeps the single step of type T; Single fails if
        // there is none or more than one. Source is set before the step joins the list.
        var step = ShellApplication.GetContainer().Resolve<IEnumerable<Func<Transform>>>().Select(f => f()).OfType<T>().Single();
        step.Source = document;
        document.Transforms.Add(step);
        return step;
    }

    private static async Task<Mat> Output(IDocumentItem document)
    {
        var result = await document.LoadImageAsync(TestContext.Current.CancellationToken);
        Assert.True(result.IsSuccess, string.Join("; ", result.Errors));
        using var image = result.Value;
        using var mat = image.GetMat(AccessFlag.READ);
        // Cloned because this Mat is a view on the UMat that is disposed with image when the
        // method ends.
        return mat.Clone();
    }

    private static TransformEditorViewModel Editor(IDocumentItem document)
    {
        var editor = ShellApplication.GetContainer().Resolve<TransformEditorViewModel>();
        editor.Source = document;
        return editor;
    }

    [AvaloniaTheory]
    [InlineData("crop")]
    [InlineData("trim transparent edges")]
    [InlineData("trim")]
    [InlineData("rotate")]
    [InlineData("flip horizontal")]
    [InlineData("flip vertical")]
    [InlineData("translate")]
    [InlineData("resize")]
    [InlineData("padding")]
    [InlineData("pad to reference")]
    [InlineData("intensity")]
    [InlineData("lut")]
    [InlineData("roi")]
    [InlineData("document warp")]
    [InlineData("file-match mask")]
    public async Task Each_step_changes_the_image_as_its_name_says(string step)
    {
        // Only the trim-transparent-edges case needs a see-through border, three pixels wide.
        var document = Document(step == "trim transparent edges" ? 3 : 0);
        var commands = ShellApplication.GetContainer().Resolve<IDocumentCommands>();
        Action<Mat> check;
        switch (step)
        {
            case "crop":
                // Keeps the 10x6 area starting at (5, 4), so the first output pixel is the input
                // pixel at (5, 4).
                var crop = (CropViewModel2)Add<ImageCropViewModel>(document).SettingsViewModel;
                (crop.X, crop.Y, crop.Width, crop.Height) = (5, 4, 10, 6);
                check = m => { Assert.Equal(new Size(10, 6), m.Size()); Assert.Equal(Pixel(5, 4), m.At<Vec4b>(0, 0)); };
                break;
            case "trim transparent edges":
                // This step has no settings. It cuts away the transparent 3-pixel border from
                // Document(3), which leaves 34x24 starting at (3, 3).
                Add<CropViewModel>(document);
                check = m => { Assert.Equal(new Size(34, 24), m.Size()); Assert.Equal(Pixel(3, 3), m.At<Vec4b>(0, 0)); };
                break;
            case "trim":
                // Removing 2 columns on the left and 3 on the right leaves 40 - 5 = 35 columns.
                // Removing 1 row at the top and 4 at the bottom leaves 30 - 5 = 25 rows.
                var trim = (TrimViewModel)Add<TrimmedImageViewModel>(document).SettingsViewModel;
                (trim.Left, trim.Top, trim.Right, trim.Bottom) = (2, 1, 3, 4);
                check = m => { Assert.Equal(new Size(35, 25), m.Size()); Assert.Equal(Pixel(2, 1), m.At<Vec4b>(0, 0)); };
                break;
            case "rotate":
                ((TransformViewModel)Add<ImageEditorViewModel2>(document).SettingsViewModel).Angle = 90;
                // A quarter turn turns 40x30 into 30x40. Pixel placement is not checked.
                check = m => Assert.Equal(new Size(30, 40), m.Size());
                break;
            case "flip horizontal":
                Add<ImageEditorViewModel>(document);
                // Row 2, column 0 now holds what was at x 39, y 2.
                check = m => Assert.Equal(Pixel(39, 2), m.At<Vec4b>(2, 0));
                break;
            case "flip vertical":
                Add<ImagePreviewViewModel>(document);
                // Row 0, column 2 now holds what was at x 2, y 29.
                check = m => Assert.Equal(Pixel(2, 29), m.At<Vec4b>(0, 2));
                break;
            case "translate":
                var offset = (TransformViewModel2)Add<ImageEditorViewModel3>(document).SettingsViewModel;
                (offset.X, offset.Y) = (5, 2);
                // The input pixel at (0, 0) moves to x 5, y 2, and the uncovered corner is all
                // zeros, alpha included.
                check = m => { Assert.Equal(Pixel(0, 0), m.At<Vec4b>(2, 5)); Assert.Equal(new Vec4b(), m.At<Vec4b>(0, 0)); };
                break;
            case "resize":
                var size = (CanvasSizeViewModel)Add<ImageResizeViewModel>(document).SettingsViewModel;
                (size.ScaleWidth, size.Width) = (true, 20);
                // Width 20 with ScaleWidth halves the image, so the height follows at 15.
                check = m => Assert.Equal(new Size(20, 15), m.Size());
                break;
            case "padding":
                var padding = (PaddingViewModel)Add<PaddingViewModel2>(document).SettingsViewModel;
                (padding.Left, padding.Top, padding.Right, padding.Bottom, padding.PaddingColor) = (2, 1, 3, 4, Colors.Lime);
                // The size is 40 + 2 + 3 = 45 by 30 + 1 + 4 = 35. The corner is lime in BGRA, and
                // the input pixel at (0, 0) sits one row down and two columns in.
                check = m => { Assert.Equal(new Size(45, 35), m.Size()); Assert.Equal(new Vec4b(0, 255, 0, 255), m.At<Vec4b>(0, 0)); Assert.Equal(Pixel(0, 0), m.At<Vec4b>(1, 2)); };
                break;
            case "pad to reference":
                var shrink = (CropViewModel2)Add<ImageCropViewModel>(document).SettingsViewModel;
                (shrink.X, shrink.Y, shrink.Width, shrink.Height) = (0, 0, 10, 6);
                ((PaddingSettingsViewModel)Add<PageViewModel2>(document).SettingsViewModel).SelectedPadModeIndex = 1;
                // The 10x6 crop is padded back to 40x30 and centred, with (40 - 10) / 2 = 15
                // columns and (30 - 6) / 2 = 12 rows before it.
                check = m => { Assert.Equal(new Size(40, 30), m.Size()); Assert.Equal(Pixel(0, 0), m.At<Vec4b>(12, 15)); };
                break;
            case "intensity":
                ((ColorTransformViewModel)Add<ColorScaleViewModel>(document).SettingsViewModel).Intensity = 0;
                // With intensity 0, the pixel at (10, 10), which was (50, 50, 200), comes out
                // grey: its three colour channels are equal and red is no longer 200.
                check = m => { var p = m.At<Vec4b>(10, 10); Assert.True(p[0] == p[1] && p[1] == p[2] && p[2] != 200, p.ToString()); };
                break;
            case "lut":
                var inverse = Enumerable.Range(0, 256).Select(i => (byte)(255 - i)).ToArray();
                Add<LutViewModel>(document).Lut = new LookupTables(inverse, inverse, inverse);
                // At x 1, y 2 the input is (5, 10, 200). Inverted, that gives (250, 245, 55), and
                // alpha stays 255.
                check = m => Assert.Equal(new Vec4b(255 - 5, 255 - 10, 55, 255), m.At<Vec4b>(2, 1));
                break;
            case "roi":
                // The document is made active so that it is source 1. The check expects the source
                // 1 rectangle, 10x6 starting at (5, 4).
                await commands.SetActiveDocument(document);
                var roi = (TransformRoiViewModel)Add<SourceImageViewModel>(document).SettingsViewModel;
                (roi.Source1RoiPixelSpaceRect, roi.Source2RoiPixelSpaceRect) = (new Avalonia.Rect(5, 4, 10, 6), new Avalonia.Rect(0, 0, 3, 3));
                check = m => { Assert.Equal(new Size(10, 6), m.Size()); Assert.Equal(Pixel(5, 4), m.At<Vec4b>(0, 0)); };
                break;
            case "document warp":
                // A black 200x160 page with a white 120x80 rectangle on it. Since 120 / 80 = 1.5,
                // the check accepts a width-to-height ratio from 1.4 to 1.6 after the warp.
                using (var page = new Mat(160, 200, MatType.CV_8UC4, new Scalar(0, 0, 0, 255)))
                {
                    Cv2.Rectangle(page, new Rect(40, 50, 120, 80), Scalar.All(255), -1);
                    document = Document(page);
                }
                Add<ProcessImageViewModel>(document);
                check = m => Assert.InRange(m.Width * 1000 / m.Height, 1400, 1600);
                break;
            default:
                // Blue above 100 (x > 20) becomes 0, so only the left part still matches the file.
                var table = Enumerable.Range(0, 256).Select(i => (byte)(i > 100 ? 0 : i)).ToArray();
                var identity = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
                Add<LutViewModel>(document).Lut = new LookupTables(identity, identity, table);
                Add<ProcessingViewModel>(document);
                // At x 20, blue is 100, which the table keeps, so the pixel still matches the file
                // and keeps its value. At x 21, blue is 105, which the table sets to 0, so the
                // pixel comes out all zeros.
                check = m => { Assert.Equal(Pixel(20, 3), m.At<Vec4b>(3, 20)); Assert.Equal(new Vec4b(), m.At<Vec4b>(3, 21)); };
                break;
        }

        using var output = await Output(document);
        // Clears the active document the roi case set, before the check can fail, so it is not
        // left behind for later tests.
        await commands.SetActiveDocument(null!);
        check(output);
    }

    [AvaloniaFact]
    public async Task Reordering_steps_changes_the_result_where_order_matters()
    {
        var document = Document();
        // Crops to the top-left 10x6 and then flips, so the flipped crop starts with x 9.
        var crop = (CropViewModel2)Add<ImageCropViewModel>(document).SettingsViewModel;
        (crop.X, crop.Y, crop.Width, crop.Height) = (0, 0, 10, 6);
        var flip = Add<ImageEditorViewModel>(document);
        using (var cropThenFlip = await Output(document))
            Assert.Equal(Pixel(9, 0), cropThenFlip.At<Vec4b>(0, 0));

        // Moving the flip up puts it first. It then mirrors the full 40-pixel width before the
        // crop, so the output starts with x 39.
        await Editor(document).MoveUpCommand.ExecuteAsync(flip);

        Assert.Same(flip, document.Transforms[0]);
        using var flipThenCrop = await Output(document);
        Assert.Equal(Pixel(39, 0), flipThenCrop.At<Vec4b>(0, 0));
    }

    [AvaloniaFact]
    public async Task A_disabled_or_removed_step_leaves_its_input_unchanged()
    {
        var document = Document();
        var editor = Editor(document);
        var flip = Add<ImageEditorViewModel>(document);

        // Disabled, the flip passes its input through. Enabled again, it mirrors (0, 0) to x 39.
        // Once removed, the output is the input again.
        await editor.DisableTransformCommand.ExecuteAsync(flip);
        using (var disabled = await Output(document))
            Assert.Equal(Pixel(0, 0), disabled.At<Vec4b>(0, 0));
        await editor.EnableTransformCommand.ExecuteAsync(flip);
        using (var enabled = await Output(document))
            Assert.Equal(Pixel(39, 0), enabled.At<Vec4b>(0, 0));
        editor.RemoveTransformCommand.Execute(flip);
        using var removed = await Output(document);
        Assert.Equal(Pixel(0, 0), removed.At<Vec4b>(0, 0));
    }

    [AvaloniaFact]
    public async Task A_step_whose_settings_are_out_of_range_fails_the_pipeline_and_leaves_no_stale_image()
    {
        var document = Document();
        var trim = (TrimViewModel)Add<TrimmedImageViewModel>(document).SettingsViewModel;
        // A successful run comes first, so there is an earlier result that could be left behind.
        using var trimmed = await Output(document);
        (trim.Left, trim.Right) = (25, 15);

        // 25 + 15 = 40 removes the whole 40-pixel width, so the load fails.
        Assert.True((await document.LoadImageAsync(TestContext.Current.CancellationToken)).IsFailed);

        // The earlier result is dropped: neither the previews nor the next call get it.
        Assert.Null(document.CachedAlteredImage);
        Assert.True((await document.LoadImageAsync(TestContext.Current.CancellationToken)).IsFailed);
    }

    [AvaloniaFact]
    public void Adding_a_step_unlicensed_asks_for_pro_and_adds_nothing()
    {
        var document = Document();
        var asked = false;
        var recipient = new object();
        // Records any TypeIdentity message. The app runs unlicensed in these tests, so choosing a
        // step sends one and adds nothing.
        WeakReferenceMessenger.Default.Register<TypeIdentity>(recipient, (_, _) => asked = true);

        Editor(document).TransformsMenu[0].Command!.Execute(null);

        // Unregistered before the asserts, so the handler does not stay registered if one of them
        // fails.
        WeakReferenceMessenger.Default.UnregisterAll(recipient);
        Assert.True(asked);
        Assert.Empty(document.Transforms);
    }

    [AvaloniaFact]
    public async Task The_transforms_panel_offers_every_step_and_binds_each_row_to_the_editor()
    {
        var document = Document();
        var editor = Editor(document);
        var flip = Add<ImageEditorViewModel>(document);
        var window = new Avalonia.Controls.Window { Content = new SourceSelector { DataContext = editor } };
        window.Show();

        var menus = window.GetVisualDescendants().OfType<MenuItem>().ToList();
        // The first menu lists the step types, and its headers must match the editor's menu texts
        // in order.
        menus[0].Open();
        Assert.Equal(editor.TransformsMenu.Select(m => m.Text), menus[0].GetRealizedContainers().Cast<MenuItem>().Select(m => m.Header));
        // The second entry of the row menu for the flip step. Running it with its own parameter
        // turns the step off.
        var disable = menus[1].Items.OfType<MenuItem>().ElementAt(1);
        disable.Command!.Execute(disable.CommandParameter);
        // Gives the asynchronous command time to finish before IsEnabled is read.
        await Task.Delay(10);

        Assert.False(flip.IsEnabled);
        window.Close();
    }

    [AvaloniaFact]
    public void Opening_a_steps_settings_shows_its_panel_in_a_dialog()
    {
        // The dialog is looked for inside this shown main window.
        var window = new MainWindow { DataContext = ShellApplication.GetAppHost().ResolveConfigService() };
        window.Show();
        var document = Document();
        var step = Add<ImageResizeViewModel>(document);

        // Not awaited, since the dialog stays open until it is dismissed below.
        _ = Editor(document).ShowTransformSettingsCommand.ExecuteAsync(step);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();

        Assert.Same(step.SettingsViewModel, window.GetVisualDescendants().OfType<FontView>().Single().DataContext);
        ShellApplication.GetContainer().Resolve<SukiUI.Dialogs.ISukiDialogManager>().DismissDialog();
        window.Close();
    }

    [AvaloniaFact]
    public async Task Dragging_over_the_crop_preview_picks_the_crop_region()
    {
        // 800x600, each pattern pixel drawn as a 20x20 block, so the preview lays out at one size.
        using var pattern = Pattern();
        // Nearest-neighbour upscaling by 20 keeps each pattern pixel a solid 20x20 block.
        using var large = pattern.Resize(new Size(800, 600), 0, 0, InterpolationFlags.Nearest);
        var document = Document(large);
        var settings = (CropViewModel2)Add<ImageCropViewModel>(document).SettingsViewModel;
        await settings.NotifyAsync(null!);
        var window = new Avalonia.Controls.Window { Content = settings, Width = 800, Height = 700 };
        window.Show();
        var preview = window.GetVisualDescendants().OfType<ImageSelectionControl>().Single();
        // The preview fits the 800x600 image into its bounds at one scale and centres it. origin
        // is the image's top-left corner in window coordinates.
        var scale = Math.Min(preview.Bounds.Width / 800, preview.Bounds.Height / 600);
        var origin = Avalonia.VisualExtensions.TranslatePoint(preview, new Avalonia.Point((preview.Bounds.Width - 800 * scale) / 2, (preview.Bounds.Height - 600 * scale) / 2), window)!.Value;

        // Dragging from image point (100, 80) to (300, 200) selects 200x120 pixels. Since 100 / 20
        // = 5 and 80 / 20 = 4, the crop starts with pattern pixel (5, 4).
        window.MouseDown(origin + new Avalonia.Point(100 * scale, 80 * scale), Avalonia.Input.MouseButton.Left);
        window.MouseMove(origin + new Avalonia.Point(300 * scale, 200 * scale));
        window.MouseUp(origin + new Avalonia.Point(300 * scale, 200 * scale), Avalonia.Input.MouseButton.Left);

        using var output = await Output(document);
        Assert.Equal(new Size(200, 120), output.Size());
        Assert.Equal(Pixel(5, 4), output.At<Vec4b>(0, 0));
        window.Close();
    }

    [AvaloniaFact]
    public void The_crop_settings_panel_edits_its_step()
    {
        // Resolved without a document, so the panel is tested on its own.
        var step = ShellApplication.GetContainer().Resolve<IEnumerable<Func<Transform>>>().Select(f => f()).OfType<ImageCropViewModel>().Single();
        var window = new Avalonia.Controls.Window { Content = step.SettingsViewModel };
        window.Show();

        // The first NumericUpDown in the panel edits X.
        window.GetVisualDescendants().OfType<NumericUpDown>().First().Value = 7;

        Assert.Equal(7, ((CropViewModel2)step.SettingsViewModel).X);
        window.Close();
    }
}
