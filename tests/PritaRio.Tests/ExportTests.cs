/*
 * Runs the comparison export end to end in a headless window. Each Export builds a fresh
 * application container and dialog host, replaces the save picker with one that returns a fixed
 * temporary path, and wraps the dialog service so message boxes record their details. It also sets
 * the licence state and collects the ExportOptions messages sent through the messenger.
 * ShowImagesAsync imports two solid-colour images of different sizes and waits until the
 * comparison view model holds both. The tests then run the export command and inspect the written
 * file, the recorded errors, the messages and the dialog manager. The nested SavePicker and
 * Dialogs are the only replaced services.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Messaging;
using DryIoc;
using ImageMagick;
using OpenCvSharp;
using SukiUI.Dialogs;
using Xunit;
using Window = Avalonia.Controls.Window;

/// <summary>
/// The comparison export as the program joins it: its own container and dialog host, the two
/// images the comparison shows, and only the save dialog and the message box replaced.
/// </summary>
public class ExportTests
{
    /// <summary>
    /// Its state is per test, but ExportOptions messages go through WeakReferenceMessenger.Default,
    /// so the Export instance itself is the recipient key.
    /// </summary>
    sealed class Export
    {
        public readonly IContainer Container = new AppBootstrapper().GetContainer();
        public readonly Window Window = new();
        public readonly List<string?> Errors = [];
        public readonly List<ExportOptions> Toasts = [];
        public readonly string Path;
        public ComparisonViewModel2 Workspace = null!;

        public Export(string fileName, int width)
        {
            // A fresh temporary directory per export keeps the output paths of different tests
            // apart.
            Path = System.IO.Path.Combine(Directory.CreateTempSubdirectory().FullName, fileName);
            Window.Content = new SukiDialogHost { Manager = Container.Resolve<ISukiDialogManager>() };
            ((WindowHolder)Container.Resolve<IWindowProvider>()).SetWindow(Window);
            Window.Show();
            var dialogs = new Dialogs(Container.Resolve<IDialogService>(), Errors);
            // The replacements are registered after the real IDialogService has been resolved and
            // wrapped, so Dialogs forwards to the original implementation.
            Container.RegisterDelegate<IDialogService>(_ => dialogs);
            Container.RegisterDelegate<IFilePicker>(_ => new SavePicker(Path));
            // The test begins behind the licence gate.
            Container.Resolve<IStateHolder>().SetStates(LicenseType.Perpetual, ActivationState.Active);
            WeakReferenceMessenger.Default.Register<ExportOptions>(this, (_, m) => Toasts.Add(m));
            // With width 64, the first image is 64x48 red in BGR, and the second is 80x32 blue.
            First = Solid(width, width * 3 / 4, new Scalar(0, 0, 255));
            Second = Solid(width + 16, width / 2, new Scalar(255, 0, 0));
        }

        readonly IStorageFile First, Second;

        public async Task<Export> ShowImagesAsync()
        {
            Workspace = Container.Resolve<ComparisonViewModel2>();
            var files = Container.Resolve<FileImportViewModel>();
            await files.TryAddFile(First);
            await files.TryAddFile(Second);
            await WaitUntil(() => Workspace.FirstImage != null && Workspace.SecondImage != null);
            return this;
        }
    }

    static IStorageFile Solid(int width, int height, Scalar bgr)
    {
        var path = System.IO.Path.Combine(Directory.CreateTempSubdirectory().FullName, "img.png");
        using var mat = new Mat(height, width, MatType.CV_8UC3, bgr);
        Cv2.ImWrite(path, mat);
        return DiskItem.At<IStorageFile>(path);
    }

    /// <summary>
    /// Polls every 10 ms for at most 3000 rounds (30 s), running queued UI jobs each time so that
    /// dispatcher work can finish, then asserts the condition.
    /// </summary>
    static async Task WaitUntil(Func<bool> done)
    {
        for (var i = 0; i < 3000 && !done(); i++)
        {
            await Task.Delay(10);
            Dispatcher.UIThread.RunJobs();
        }
        Assert.True(done());
    }

    /// <summary>
    /// Checks on BGR bytes with margins, so that colour shifts from video compression still pass.
    /// </summary>
    static bool IsRed(Vec3b bgr) => bgr.Item2 > 200 && bgr.Item0 < 60;
    static bool IsBlue(Vec3b bgr) => bgr.Item0 > 200 && bgr.Item2 < 60;

    [AvaloniaFact]
    public async Task Jpg_path_on_Linux_gets_an_MP4_passing_from_the_first_image_to_the_second_and_back()
    {
        var e = await new Export("out.jpg", 64).ShowImagesAsync();

        await e.Workspace.ExportComparisonCommand.ExecuteAsync(null);

        // 12 fps for 1.2 s gives 14 frames per image: first, second, first again; all at the
        // first image's size.
        List<Vec3b> frames = [];
        using (var video = new VideoCapture(e.Path))
        using (var frame = new Mat())
            while (video.Read(frame) && !frame.Empty())
            {
                Assert.Equal(new OpenCvSharp.Size(64, 48), frame.Size());
                // Samples the frame centre, (32,24) in x,y order, for each decoded frame.
                frames.Add(frame.At<Vec3b>(24, 32));
            }
        Assert.Equal(42, frames.Count);
        // With 14 frames per image, frame 20 falls in the second block (14 to 27) and frame 41 is
        // the last frame of the third block.
        Assert.True(IsRed(frames[0]) && IsBlue(frames[20]) && IsRed(frames[41]));
        Assert.Empty(e.Errors);
        Assert.Equal(NotificationKind.Information, Assert.Single(e.Toasts).GetLevel());
        Assert.Null(e.Container.Resolve<ISukiDialogManager>().ActiveDialog);
    }

    [AvaloniaFact]
    public async Task Png_path_gets_a_GIF_morphing_from_the_first_image_to_the_second_and_back()
    {
        var e = await new Export("out.png", 64).ShowImagesAsync();

        await e.Workspace.ExportComparisonCommand.ExecuteAsync(null);

        // 14 morph frames between the two images, then the way back without repeating the ends.
        using var gif = new MagickImageCollection(e.Path);
        Assert.Equal(MagickFormat.Gif, gif[0].Format);
        // Frames 0 to 14 go from the first image to the second, and the fifteen after them return
        // without repeating the end frames, for 30 in all.
        Assert.Equal(30, gif.Count);
        // AnimationDelay is in hundredths of a second in GIF, so 8 means 80 ms per frame.
        Assert.Equal((64u, 48u, 8u), (gif[0].Width, gif[0].Height, gif[0].AnimationDelay));
        // Frame 15 has the second image's 80x32 size, so GIF frames keep each source image's own
        // size.
        Assert.Equal((80u, 32u), (gif[15].Width, gif[15].Height));
        var first = gif[0].GetPixels().GetPixel(32, 24).ToColor()!;
        // Each pixel is sampled at the centre of its own frame.
        var second = gif[15].GetPixels().GetPixel(40, 16).ToColor()!;
        Assert.True(first.R > 200 && first.B < 60 && second.B > 200 && second.R < 60);
        Assert.Single(e.Toasts);
    }

    [AvaloniaFact]
    public async Task Cancel_in_the_progress_dialog_stops_the_export_and_writes_no_file()
    {
        // A 1920-pixel-wide image makes the export long enough for the cancel to land while it is
        // still running.
        var e = await new Export("out.jpg", 1920).ShowImagesAsync();

        // The progress dialog's cancel runs as soon as the dialog shows, before the export can end.
        var dialogs = e.Container.Resolve<ISukiDialogManager>();
        CommandViewModel? progress = null;
        // Only the first dialog whose content is a CommandViewModel is taken as the progress
        // dialog, and it is cancelled at once.
        dialogs.DialogsChanged += (_, _) =>
        {
            if (progress is null && (dialogs.ActiveDialog?.ViewModel as DialogViewModel)?.Content is CommandViewModel shown)
            {
                progress = shown;
                shown.CancelCommand!.Execute(null);
            }
        };

        await e.Workspace.ExportComparisonCommand.ExecuteAsync(null);

        // The cancel button of the progress dialog must be the workspace's own cancel command.
        Assert.Same(e.Workspace.ExportComparisonCancelCommand, progress!.CancelCommand);
        Assert.False(File.Exists(e.Path));
        // A cancelled export still ends in exactly one message box and sends no ExportOptions
        // message.
        Assert.Single(e.Errors);
        Assert.Empty(e.Toasts);
        Assert.Null(e.Container.Resolve<ISukiDialogManager>().ActiveDialog);
    }

    [AvaloniaFact]
    public async Task A_path_that_cannot_be_written_ends_in_the_error_dialog()
    {
        // The "missing" directory is never created inside the fresh temporary directory, so
        // writing the file fails.
        var e = await new Export(System.IO.Path.Combine("missing", "out.png"), 64).ShowImagesAsync();

        await e.Workspace.ExportComparisonCommand.ExecuteAsync(null);

        Assert.Contains("missing", Assert.Single(e.Errors));
        Assert.Empty(e.Toasts);
    }

    /// <summary>
    /// Only saving is supported. Whatever name or types are suggested, the picker returns the fixed
    /// path.
    /// </summary>
    sealed class SavePicker(string path) : IFilePicker
    {
        public Task<IReadOnlyList<IStorageFile>> OpenFilesAsync(IStorageFolder s, string t, IReadOnlyList<FilePickerFileType> types, bool multiple) => throw new NotSupportedException();
        public Task<IReadOnlyList<IStorageFolder>> OpenFoldersAsync(IStorageFolder s, string t, bool multiple) => throw new NotSupportedException();
        public Task<IStorageFile> SaveFileAsync(IStorageFolder s, string t, string n, IReadOnlyList<FilePickerFileType> types, bool o) =>
            Task.FromResult(DiskItem.At<IStorageFile>(path));
    }

    /// <summary>The program's own dialogs, with the message box recording its details instead.</summary>
    internal sealed class Dialogs(IDialogService real, List<string?> errors) : IDialogService
    {
        /// <summary>
        /// Records the details text in place of showing a message box, and answers Ok.
        /// </summary>
        public Task<DialogResult?> ChooseAsync(string title, string message, string details, DialogIcon icon, DialogButton? b, bool c)
        {
            errors.Add(details);
            return Task.FromResult<DialogResult?>(DialogResult.Ok);
        }
        public void ShowDialog() => real.ShowDialog();
        /// <summary>
        /// Forwarded to the real service, so the progress dialog still opens in the dialog host.
        /// </summary>
        public Task<AsyncActionRunner> ShowAsync(object c, string t, CommandEntry p, CommandEntry s, CommandEntry x, bool cc, Action<ClosingArgs> cl) => real.ShowAsync(c, t, p, s, x, cc, cl);
        public Task<object> ShowOptionsAsync(string t, string m, object d, IEnumerable<CommandEntry> o, DialogIconKind? i, bool c) => throw new NotSupportedException();
        public Task<string> ValidateAsync(string t, string m, bool ml, string i, int max, Func<string, Tuple<bool, string>> v) => throw new NotSupportedException();
    }
}
