/*
 * Drives the image list through the app's own DryIoc container. Each test builds a Setup, which
 * shows a window, gives it to the window holder and swaps the file picker and dialog service for
 * recorders: the picker returns the Picked files and the dialog service logs every message box
 * into Messages. Images are written to disk with OpenCV and reach the list through the picker, a
 * drag and drop, the clipboard or TryAddFile. The tests then read the listed items and the active
 * and default documents back through the container. Thumbnails keep loading after a command
 * returns, so WaitUntil pumps the UI dispatcher until a condition holds.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Input.Raw;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DryIoc;
using OpenCvSharp;
using Xunit;
using Point = Avalonia.Point;
using Window = Avalonia.Controls.Window;

/// <summary>
/// The image list as the program builds it: its own container, with only the OS file dialog and the
/// message box replaced by recorders.
/// </summary>
public class ImageListTests
{
    /// <summary>
    /// Each test makes its own Setup, so the container and both recorded lists start empty.
    /// </summary>
    internal sealed class Setup
    {
        public readonly IContainer Container = new AppBootstrapper().GetContainer();
        public readonly List<IStorageFile> Picked = [];
        public readonly List<string?> Messages = [];
        public readonly Window Window = new() { Width = 1000, Height = 700 };

        /// <summary>
        /// FileAt below relies on this window's StorageProvider to turn disk paths into storage
        /// files.
        /// </summary>
        public Setup()
        {
            ((WindowHolder)Container.Resolve<IWindowProvider>()).SetWindow(Window);
            Container.RegisterDelegate<IFilePicker>(_ => new Picker(Picked));
            Container.RegisterDelegate<IDialogService>(_ => new Dialogs(Messages));
            Window.Show();
        }

        public FileImportViewModel Files => Container.Resolve<FileImportViewModel>();
        public IDocumentCommands Documents => Container.Resolve<IDocumentCommands>();

        /// <summary>Writes a BGR image of the given size with OpenCV and returns it as a storage file.</summary>
        public async Task<IStorageFile> Image(int width, int height, string ext = ".png")
        {
            // Each image gets its own temporary directory, so two images never share a path even
            // though all are named img plus the extension. This matters because the list skips a
            // path it already holds.
            var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "img" + ext);
            // Rows come first, so height comes before width. The fill is B 40, G 80 and R equal to
            // the width: a 30x20 image is filled with (40, 80, 30). The extension decides the
            // format ImWrite encodes.
            using var mat = new Mat(height, width, MatType.CV_8UC3, new Scalar(40, 80, width));
            Cv2.ImWrite(path, mat);
            return await FileAt(path);
        }

        public async Task<IStorageFile> FileAt(string path) => (await Window.StorageProvider.TryGetFileFromPathAsync(path))!;
    }

    /// <summary>
    /// Polls up to 3000 times at 10 ms, about 30 seconds, and runs queued UI jobs after each wait
    /// so dispatcher work the condition depends on can complete. The final assert fails the test if
    /// time runs out.
    /// </summary>
    internal static async Task WaitUntil(Func<bool> done)
    {
        for (var i = 0; i < 3000 && !done(); i++)
        {
            await Task.Delay(10);
            Dispatcher.UIThread.RunJobs();
        }
        Assert.True(done());
    }

    [AvaloniaFact]
    public async Task Picked_images_are_listed_and_fill_source_1_then_source_2()
    {
        var s = new Setup();
        s.Picked.AddRange([await s.Image(30, 20), await s.Image(50, 40, ".jpg"), await s.Image(10, 10, ".bmp")]);

        // The recording picker returns all three files at once, so one command adds them in order.
        await s.Files.AddFileCommand.ExecuteAsync(null);

        Assert.Equal(3, s.Files.Files.Count);
        // Source 1 is read as the active document and source 2 as the default document.
        Assert.Same(s.Files.Files[0].BackingSource, s.Documents.GetActiveDocument());
        Assert.Same(s.Files.Files[1].BackingSource, s.Documents.GetDefaultDocument());
        // Thumbnails load after the command returns. The width of 50 identifies the second file,
        // the 50x40 JPEG.
        await WaitUntil(() => s.Files.Files.All(f => f.Image != null));
        Assert.Equal(50, s.Files.Files[1].Image!.PixelSize.Width);
        Assert.Empty(s.Messages);
    }

    [AvaloniaFact]
    public async Task Files_dropped_on_the_list_are_added()
    {
        var s = new Setup();
        var view = new ItemListView { DataContext = s.Files };
        s.Window.Content = view;
        // Queued jobs are run so the view is laid out before its ListBox is looked up. Single
        // fails if the template holds more or fewer than one.
        Dispatcher.UIThread.RunJobs();
        var list = view.GetVisualDescendants().OfType<ListBox>().Single();

        var data = new DataTransfer();
        data.Add(DataTransferItem.CreateFile(await s.Image(30, 20)));
        data.Add(DataTransferItem.CreateFile(await s.Image(40, 20)));
        // The drop point is the centre of the list, converted to window coordinates because the
        // window's DragDrop takes window positions.
        var at = list.TranslatePoint(new Point(list.Bounds.Width / 2, list.Bounds.Height / 2), s.Window)!.Value;
        // DragEnter comes before Drop, over the same point and with the same two files.
        s.Window.DragDrop(at, RawDragEventType.DragEnter, data, DragDropEffects.Copy, RawInputModifiers.None);
        s.Window.DragDrop(at, RawDragEventType.Drop, data, DragDropEffects.Copy, RawInputModifiers.None);

        // Files from a drop are added asynchronously, so the count is awaited instead of being
        // asserted at once.
        await WaitUntil(() => s.Files.Files.Count == 2);
    }

    [AvaloniaFact]
    public async Task A_pasted_bitmap_is_added()
    {
        var s = new Setup();
        // 16 wide, 12 high, four channels all set to 200.
        using var mat = new Mat(12, 16, MatType.CV_8UC4, Scalar.All(200));
        await s.Window.Clipboard!.SetBitmapAsync(await ImageConversions.MatToBitmapAsync(mat, default));

        // The paste command is checked only after RefreshCanPaste has looked at the clipboard,
        // which now holds the new bitmap.
        await s.Files.RefreshCanPaste();
        Assert.True(s.Files.PasteImageCommand.CanExecute(null));
        await s.Files.PasteImageCommand.ExecuteAsync(null);

        Assert.Single(s.Files.Files);
        Assert.Same(s.Files.Files[0].BackingSource, s.Documents.GetActiveDocument());
    }

    [AvaloniaFact]
    public async Task Set_as_source_and_remove_follow_the_items()
    {
        var s = new Setup();
        s.Picked.AddRange([await s.Image(30, 20), await s.Image(40, 20), await s.Image(50, 20)]);
        await s.Files.AddFileCommand.ExecuteAsync(null);
        var third = s.Files.Files[2];

        // The same item is made both source 1 and source 2.
        await s.Files.SetFileAsSource1Command.ExecuteAsync(third);
        await s.Files.SetFileAsSource2Command.ExecuteAsync(third);
        Assert.Same(third.BackingSource, s.Files.OrchestratorSource1);
        Assert.Same(third.BackingSource, s.Files.OrchestratorSource2);

        // Removing the item held by both sources clears both; the others stay listed.
        await s.Files.RemoveFileCommand.ExecuteAsync(third);
        Assert.Equal(2, s.Files.Files.Count);
        Assert.Null(s.Documents.GetActiveDocument());
        Assert.Null(s.Documents.GetDefaultDocument());
    }

    [AvaloniaFact]
    public async Task A_path_already_listed_is_skipped()
    {
        var s = new Setup();
        var file = await s.Image(30, 20);

        // The same storage file is added twice. The second call returns false and adds nothing.
        Assert.True(await s.Files.TryAddFile(file));
        Assert.False(await s.Files.TryAddFile(file));
        Assert.Single(s.Files.Files);
    }

    [AvaloniaFact]
    public async Task A_file_that_is_not_an_image_ends_in_the_error_message()
    {
        var s = new Setup();
        // The name looks like a PNG, but the content is plain text.
        var text = Path.Combine(Directory.CreateTempSubdirectory().FullName, "notes.png");
        File.WriteAllText(text, "not an image");
        // The bad file comes first and a real image second, so the test also shows that the error
        // does not stop the rest of the picked files.
        s.Picked.AddRange([await s.FileAt(text), await s.Image(30, 20)]);

        await s.Files.AddFileCommand.ExecuteAsync(null);

        Assert.Single(s.Files.Files);
        var title = LocalizationManager.GetDefaultInstance().Translate(PritaRio.Core.Client.Orchestrator.ErrorCantAddFile.Title);
        // Dialogs stores title, message and details for each box, so the first three entries
        // belong to the first box. Its title and message both equal the translated title, and its
        // details, at index 2, are not empty.
        Assert.Equal([title, title], s.Messages.Take(2));
        Assert.False(string.IsNullOrEmpty(s.Messages[2]));
    }

    private sealed class Picker(List<IStorageFile> picked) : IFilePicker
    {
        /// <summary>
        /// Returns the same Picked list whatever folder, title, types or multiple flag is asked
        /// for.
        /// </summary>
        public Task<IReadOnlyList<IStorageFile>> OpenFilesAsync(IStorageFolder s, string t, IReadOnlyList<FilePickerFileType> types, bool multiple) =>
            Task.FromResult<IReadOnlyList<IStorageFile>>(picked);
        /// <summary>
        /// These tests do not use it; reaching it fails the test with NotSupportedException.
        /// </summary>
        public Task<IReadOnlyList<IStorageFolder>> OpenFoldersAsync(IStorageFolder s, string t, bool multiple) => throw new NotSupportedException();
        public Task<IStorageFile> SaveFileAsync(IStorageFolder s, string t, string n, IReadOnlyList<FilePickerFileType> types, bool o) => throw new NotSupportedException();
    }

    /// <summary>Records title, message and details of each message box and answers Ok.</summary>
    private sealed class Dialogs(List<string?> messages) : IDialogService
    {
        /// <summary>
        /// Adds three entries per call and answers Ok, so the caller carries on as if the user had
        /// confirmed.
        /// </summary>
        public Task<DialogResult?> ChooseAsync(string title, string message, string details, DialogIcon icon, DialogButton? b, bool c)
        {
            messages.AddRange([title, message, details]);
            return Task.FromResult<DialogResult?>(DialogResult.Ok);
        }
        public void ShowDialog() { }
        /// <summary>
        /// The other dialog kinds throw, so a test that opens one fails instead of waiting.
        /// </summary>
        public Task<AsyncActionRunner> ShowAsync(object c, string t, CommandEntry p, CommandEntry s, CommandEntry x, bool cc, Action<ClosingArgs> cl) => throw new NotSupportedException();
        public Task<object> ShowOptionsAsync(string t, string m, object d, IEnumerable<CommandEntry> o, DialogIconKind? i, bool c) => throw new NotSupportedException();
        public Task<string> ValidateAsync(string t, string m, bool ml, string i, int max, Func<string, Tuple<bool, string>> v) => throw new NotSupportedException();
    }
}
