/*
 * Runs the folder search view model from a fresh app container over a generated folder and checks
 * which images each search mode groups together. The seven test images are written on first use of
 * Made and shared by every test in the class. A recording picker answers folder and reference
 * requests, and DiskItem proxies serve as the storage items for files on disk. Each cluster is
 * compared as its file names sorted and joined by spaces, in a sorted list, so the order of
 * clusters and items never affects the assertions. The last theory tests clustering on its own,
 * with fixed scores in place of image comparison.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DryIoc;
using OpenCvSharp;
using Xunit;

/// <summary>
/// The folder search as the program joins it, over a folder made here: a pattern, a byte copy of
/// it, the same pixels as BMP, a half-size copy, a recoloured copy and two unrelated images.
/// </summary>
public class SearchTests
{
    /// <summary>
    /// Lazy, so the folder is written once and then reused by every test that reads Made.Value.
    /// </summary>
    static readonly Lazy<string> Made = new(() =>
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // Seed 1 gives the same pattern on every run; seed 2 below gives an unrelated one.
        using var pattern = Shapes(1);
        Cv2.ImWrite(Path.Combine(dir, "pattern.png"), pattern);
        // A byte-for-byte copy of the PNG.
        File.Copy(Path.Combine(dir, "pattern.png"), Path.Combine(dir, "copy.png"));
        // The same pixels in another file format.
        Cv2.ImWrite(Path.Combine(dir, "pattern.bmp"), pattern);
        // Half size in both directions, 160x120, averaged by area interpolation.
        using var small = pattern.Resize(new OpenCvSharp.Size(), 0.5, 0.5, InterpolationFlags.Area);
        Cv2.ImWrite(Path.Combine(dir, "small.png"), small);
        using var recoloured = new Mat();
        // Swaps the blue and red channels, so the shapes stay in place but their colours change.
        Cv2.CvtColor(pattern, recoloured, ColorConversionCodes.BGR2RGB);
        Cv2.ImWrite(Path.Combine(dir, "recoloured.png"), recoloured);
        using var other = Shapes(2);
        Cv2.ImWrite(Path.Combine(dir, "other.png"), other);
        // Uniform random pixels at the same 320x240 size.
        using var noise = new Mat(240, 320, MatType.CV_8UC3);
        Cv2.Randu(noise, Scalar.All(0), Scalar.All(255));
        Cv2.ImWrite(Path.Combine(dir, "noise.png"), noise);
        return dir;
    });

    /// <summary>
    /// Draws 12 filled shapes on a grey background, circles on even turns and rectangles on odd
    /// ones. Every size, place and colour comes from a Random with the given seed, so one seed
    /// always yields the same image.
    /// </summary>
    static Mat Shapes(int seed)
    {
        var random = new Random(seed);
        var mat = new Mat(240, 320, MatType.CV_8UC3, Scalar.All(random.Next(256)));
        for (var i = 0; i < 12; i++)
        {
            var colour = new Scalar(random.Next(256), random.Next(256), random.Next(256));
            var at = new OpenCvSharp.Point(random.Next(320), random.Next(240));
            // A thickness of -1 fills the shape. Radii run from 8 to 49 and rectangle sides from
            // 10 to 89.
            if (i % 2 == 0) Cv2.Circle(mat, at, random.Next(8, 50), colour, -1);
            else Cv2.Rectangle(mat, new Rect(at.X, at.Y, random.Next(10, 90), random.Next(10, 90)), colour, -1);
        }
        return mat;
    }

    /// <summary>
    /// Holds a fresh container and search view model for each test, with the picker pointed at the
    /// given folder and reference.
    /// </summary>
    sealed class Search
    {
        public readonly IContainer Container = new AppBootstrapper().GetContainer();
        public readonly List<string?> Messages = [];
        public readonly SearchViewModel View;

        public Search(string folder, string? reference = null)
        {
            Container.RegisterDelegate<IFilePicker>(_ => new Picker(folder, reference));
            Container.RegisterDelegate<IDialogService>(_ => new ExportTests.Dialogs(null!, Messages));
            // The test begins behind the licence gate.
            Container.Resolve<IStateHolder>().SetStates(LicenseType.Perpetual, ActivationState.Active);
            View = Container.Resolve<SearchViewModel>();
        }

        /// <summary>
        /// The folder is opened first, then the mode is chosen and the search runs. The groups are
        /// read only after the command has finished.
        /// </summary>
        public async Task<string[]> RunAsync(SearchMode mode)
        {
            await View.OpenFolderCommand.ExecuteAsync(null);
            // The mode index is the enum value cast to int.
            View.SelectedSearchModeIndex = (int)mode;
            await View.SearchCommand.ExecuteAsync(null);
            return Groups();
        }

        /// <summary>
        /// Each cluster becomes its item names, sorted and joined by spaces, and the resulting
        /// strings are sorted too. For example, "copy.png pattern.png" always lands in the same
        /// position.
        /// </summary>
        public string[] Groups() =>
            [.. View.Clusters.Select(c => string.Join(" ", c.Items.Select(i => i.File!.Name).Order())).Order()];
    }

    /// <summary>
    /// Each mode finds more than the one before it: first byte-identical files only, then equal
    /// pixel data including the BMP, then the two similar modes, which also take the half-size and
    /// recoloured copies.
    /// </summary>
    [AvaloniaTheory]
    [InlineData((int)SearchMode.FindExactFileMatches, "copy.png pattern.png")]
    [InlineData((int)SearchMode.FindExactDataMatches, "copy.png pattern.bmp pattern.png")]
    [InlineData((int)SearchMode.FindSimilarFast, "copy.png pattern.bmp pattern.png recoloured.png small.png")]
    [InlineData((int)SearchMode.FindSimilarAccurate, "copy.png pattern.bmp pattern.png recoloured.png small.png")]
    public async Task Each_mode_groups_its_matches_and_leaves_the_unrelated_images_alone(int mode, string matches)
    {
        var s = new Search(Made.Value);

        var groups = await s.RunAsync((SearchMode)mode);

        // Each name outside the expected match group shows up as a one-name group while unmatched
        // images are shown. For FindExactFileMatches those are noise, other, pattern.bmp,
        // recoloured and small: five singles plus the pair, six groups.
        var singles = new[] { "copy.png", "noise.png", "other.png", "pattern.bmp", "pattern.png", "recoloured.png", "small.png" }
            .Where(name => !matches.Split(' ').Contains(name));
        Assert.Equal([.. singles.Append(matches).Order()], groups);
        Assert.Empty(s.Messages);

        // Hiding unmatched images leaves only the match group.
        s.View.ShowUnmatched = false;
        Assert.Equal([matches], s.Groups());
    }

    [AvaloniaFact]
    public async Task Similar_to_reference_lists_the_reference_and_its_look_alikes()
    {
        // The reference lives outside the searched folder, yet it appears in the result group.
        var reference = Path.Combine(Directory.CreateTempSubdirectory().FullName, "reference.png");
        File.Copy(Path.Combine(Made.Value, "pattern.png"), reference);
        var s = new Search(Made.Value, reference);
        s.View.SelectedSearchModeIndex = (int)SearchMode.FindSimilarToReference;
        await s.View.OpenReferenceCommand.ExecuteAsync(null);

        var groups = await s.RunAsync(SearchMode.FindSimilarToReference);

        Assert.Equal(["copy.png pattern.bmp pattern.png recoloured.png reference.png small.png"], groups);
        // Items are read unsorted here, and the reference is the first item of its cluster.
        Assert.Equal("reference.png", s.View.Clusters[0].Items[0].File!.Name);
        Assert.NotNull(s.View.ReferenceImage);
    }

    [AvaloniaFact]
    public async Task A_found_image_joins_the_image_list_and_a_cluster_can_be_renamed()
    {
        var s = new Search(Made.Value);
        // The folder arrives as a dropped item instead of through the picker.
        await s.View.HandleSearchFolderDroppedCommand.ExecuteAsync([DiskItem.At<IStorageFolder>(Made.Value)]);
        s.View.SelectedSearchModeIndex = (int)SearchMode.FindExactFileMatches;
        await s.View.SearchCommand.ExecuteAsync(null);
        // With exact file matches only copy.png and pattern.png pair up, so this is the single
        // two-item cluster.
        var cluster = s.View.Clusters.Single(c => c.Items.Count == 2);

        await s.View.AddToFilesCommand.ExecuteAsync(cluster.Items[0]);
        // The rename box takes Escape to cancel and Enter to end.
        var window = new Avalonia.Controls.Window { Content = new ControlPanelView { DataContext = s.View }, Width = 900, Height = 700 };
        window.Show();
        // Starts a rename and runs queued UI jobs so the rename box appears. It then finds the
        // visible TextBox bound to this cluster, focuses it and types the text.
        TextBox Rename(string text)
        {
            cluster.RenameClusterCommand.Execute(null);
            Dispatcher.UIThread.RunJobs();
            var box = window.GetVisualDescendants().OfType<TextBox>().Single(t => t.IsEffectivelyVisible && t.DataContext == cluster);
            box.Focus();
            box.Text = text;
            return box;
        }
        var title = cluster.Title;
        Rename("discarded");
        window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        // Escape keeps the old title and ends renaming.
        Assert.Equal((title, false), (cluster.Title, cluster.IsRenaming));
        Rename("duplicates");
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);

        // Adding the found image puts exactly one file in the image list.
        Assert.Single(s.Container.Resolve<FileImportViewModel>().Files);
        Assert.Equal("duplicates", cluster.Title);
    }

    [AvaloniaFact]
    public async Task Cancel_stops_the_search_and_an_empty_folder_ends_in_the_error_message()
    {
        var s = new Search(Made.Value);
        await s.View.OpenFolderCommand.ExecuteAsync(null);
        s.View.SelectedSearchModeIndex = (int)SearchMode.FindSimilarAccurate;
        // Not awaited, so the cancel below arrives while FindSimilarAccurate is still running.
        // IsBusy is already true at this point.
        var search = s.View.SearchCommand.ExecuteAsync(null);
        Assert.True(s.View.IsBusy);
        s.View.CancelCommand.Execute(null);
        await search;
        Assert.Empty(s.View.Clusters);
        Assert.False(s.View.IsBusy);
        // A cancelled search leaves no clusters, clears IsBusy and shows no message.
        Assert.Empty(s.Messages);

        // A new, empty temporary folder gives no groups and exactly one message.
        var empty = new Search(Directory.CreateTempSubdirectory().FullName);
        Assert.Empty(await empty.RunAsync(SearchMode.FindExactFileMatches));
        Assert.Single(empty.Messages);
    }

    /// <summary>
    /// Pairs at or above the threshold join, and groups chain through shared members: a and c
    /// score low but meet through b.
    /// </summary>
    [Theory]
    [InlineData(80d, "a b c", "d")]
    [InlineData(80.5d, "a", "b", "c", "d")]
    public async Task Clusters_join_pairs_at_the_threshold_and_chain_through_shared_members(double threshold, params string[] expected)
    {
        // Missing pairs, such as any pair with d, score 0 through GetValueOrDefault. At threshold
        // 80, a-b and b-c reach it and chain a, b and c into one group even though a-c scores 10.
        // At 80.5 no pair reaches it, so all four stay alone.
        var scores = new Dictionary<string, double> { ["ab"] = 80, ["bc"] = 80, ["ac"] = 10 };
        // Only paths are given. Scores reads nothing but names, so no file on disk is opened.
        IStorageFile[] files = [.. "abcd".Select(n => DiskItem.At<IStorageFile>("/" + n))];

        var clusters = await new SimilarityClusterer(new Scores(scores), threshold).StitchAsync(files, null, default);

        Assert.Equal(expected, clusters.Select(c => string.Join(" ", c.Select(x => x.GetSource().File.Name).Order())).Order());
    }

    sealed class Scores(Dictionary<string, double> scores) : IDistanceCalculator
    {
        /// <summary>
        /// The two names are sorted before they are joined, so (b, a) and (a, b) both look up the
        /// key "ab".
        /// </summary>
        public Task<double> CalculateDistance(FrameSnapshot first, FrameSnapshot second, CancellationToken ct) =>
            Task.FromResult(scores.GetValueOrDefault(string.Concat(new[] { first.File.Name, second.File.Name }.Order())));
    }

    sealed class Picker(string folder, string? reference) : IFilePicker
    {
        /// <summary>
        /// Every open-files request gets the reference file, and every folder request gets the
        /// searched folder.
        /// </summary>
        public Task<IReadOnlyList<IStorageFile>> OpenFilesAsync(IStorageFolder s, string t, IReadOnlyList<FilePickerFileType> types, bool multiple) =>
            Task.FromResult<IReadOnlyList<IStorageFile>>([DiskItem.At<IStorageFile>(reference!)]);
        public Task<IReadOnlyList<IStorageFolder>> OpenFoldersAsync(IStorageFolder s, string t, bool multiple) =>
            Task.FromResult<IReadOnlyList<IStorageFolder>>([DiskItem.At<IStorageFolder>(folder)]);
        public Task<IStorageFile> SaveFileAsync(IStorageFolder s, string t, string n, IReadOnlyList<FilePickerFileType> types, bool o) => throw new NotSupportedException();
    }
}

/// <summary>A file or folder on disk as a storage provider hands it over.</summary>
public class DiskItem : DispatchProxy
{
    /// <summary>
    /// Set once by At, right after the proxy is made. Every member reads from it.
    /// </summary>
    string path = "";

    /// <summary>
    /// DispatchProxy builds an object that implements T and routes all its calls to Invoke. The
    /// path is written into that proxy afterwards through the cast to DiskItem.
    /// </summary>
    public static T At<T>(string path) where T : IStorageItem
    {
        var item = Create<T, DiskItem>();
        ((DiskItem)(object)item!).path = path;
        return item;
    }

    /// <summary>
    /// Dispatches on the member's name, with property reads arriving as get_ methods. Name is the
    /// last part of the path, Path is a Uri built from it, OpenReadAsync opens the file and the
    /// basic properties carry its length in bytes. Any member not listed throws
    /// NotSupportedException naming that member.
    /// </summary>
    protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
    {
        "get_Name" => Path.GetFileName(path),
        "get_Path" => new Uri(path),
        "OpenReadAsync" => Task.FromResult<Stream>(File.OpenRead(path)),
        "GetBasicPropertiesAsync" => Task.FromResult(new StorageItemProperties((ulong)new FileInfo(path).Length, null, null)),
        "GetItemsAsync" => Items(),
        "Dispose" => null,
        _ => throw new NotSupportedException(method.Name),
    };

    /// <summary>
    /// Lists only the files directly in the folder, sorted by path, each as its own DiskItem;
    /// subfolders are not returned.
    /// </summary>
    async IAsyncEnumerable<IStorageItem> Items()
    {
        await Task.CompletedTask;
        foreach (var file in Directory.GetFiles(path).Order())
            yield return At<IStorageFile>(file);
    }
}
