/*
 * Checks that the comparison workspace follows the image list: two picked images fill its two
 * sides, removing one clears a side and blocks export, swapping exchanges sides, and every viewer
 * in the view shows the same pair. Each test loads images through the list's add command and then
 * polls, because the workspace updates after the command returns.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DryIoc;
using Xunit;
using static ImageListTests;

/// <summary>
/// The comparison workspace fed from the image list, both resolved from the program's container.
/// </summary>
public class WorkspaceTests
{
    /// <summary>
    /// Widths 30 and 50 differ, so a width alone tells which image sits on which side.
    /// </summary>
    private static async Task<(Setup, ComparisonViewModel2)> TwoImagesAsync()
    {
        var s = new Setup();
        var workspace = s.Container.Resolve<ComparisonViewModel2>();
        s.Picked.AddRange([await s.Image(30, 20), await s.Image(50, 40)]);
        await s.Files.AddFileCommand.ExecuteAsync(null);
        await WaitUntil(() => workspace.FirstImage?.PixelSize.Width == 30 && workspace.SecondImage?.PixelSize.Width == 50);
        return (s, workspace);
    }

    [AvaloniaFact]
    public async Task The_sides_show_source_1_and_source_2()
    {
        var (s, workspace) = await TwoImagesAsync();
        Assert.True(workspace.CanExportComparison);

        // Removing the first listed file leaves one side empty, and export needs both sides.
        await s.Files.RemoveFileCommand.ExecuteAsync(s.Files.Files[0]);
        await WaitUntil(() => workspace.FirstImage == null);
        Assert.False(workspace.CanExportComparison);
    }

    [AvaloniaFact]
    public async Task Swap_exchanges_the_sides()
    {
        var (_, workspace) = await TwoImagesAsync();

        await workspace.SwapSourcesCommand.ExecuteAsync(null);

        Assert.Equal(ComparisonKind.Source2, workspace.FirstKind);
        Assert.Equal(ComparisonKind.Source1, workspace.SecondKind);
        // The kinds change at once, but the images arrive later, so only the widths are waited
        // for.
        await WaitUntil(() => workspace.FirstImage?.PixelSize.Width == 50 && workspace.SecondImage?.PixelSize.Width == 30);
    }

    [AvaloniaFact]
    public async Task Each_viewer_shows_both_images()
    {
        var (s, workspace) = await TwoImagesAsync();
        var panel = new MainView2 { DataContext = workspace };
        // Placing the view in the window gives it a visual tree to search.
        s.Window.Content = panel;

        Assert.Equal(3, workspace.Viewers.Count);
        foreach (var viewer in workspace.Viewers)
        {
            workspace.SelectedViewer = viewer;
            // Running pending UI jobs builds the selected viewer's controls before the search.
            Dispatcher.UIThread.RunJobs();
            // Each viewer shows the pair through different controls; for annotation, the first two
            // action bars hold them.
            var shown = viewer switch
            {
                AnnotationViewModel => panel.GetVisualDescendants().OfType<ActionBar>().Take(2).Select(a => a.ImageSource),
                AnnotatedPageViewModel => panel.GetVisualDescendants().OfType<RevealImageControl>().SelectMany(r => new[] { r.BeforeSource, r.AfterSource }),
                _ => panel.GetVisualDescendants().OfType<ImageComparer2>().SelectMany(r => new[] { r.BeforeSource, r.AfterSource }),
            };
            // Order counts: first image, then second.
            Assert.Equal([workspace.FirstImage, workspace.SecondImage], shown);
        }
    }
}
