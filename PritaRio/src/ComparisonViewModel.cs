/*
 * Holds the view state of a comparison page: search, comparison and file-import child models,
 * three source item models, and the documents an orchestrator reports as current, active and
 * default. The constructor rejects any null dependency and subscribes to the orchestrator's three
 * change events. It then builds the Selected, Source1 and Source2 item models from the factory.
 * Each handler copies its document into an observable property. The Source1 and Source2 handlers
 * also move the tab index, so bindings see both changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;

internal sealed partial class ComparisonViewModel : ObservableModel
{
    /// <summary>
    /// The [ObservableProperty] fields produce generated public properties, such as SearchContext,
    /// that raise change notifications. The constructor assigns through those properties.
    /// </summary>
    [ObservableProperty] protected SearchViewModel? searchContext;
    [ObservableProperty] protected ComparisonViewModel2? comparisonsContext;
    [ObservableProperty] protected FileImportViewModel? filesContext;
    /// <summary>
    /// Called once for each ComparisonKind in the constructor, giving three separate item models.
    /// </summary>
    protected Func<ComparisonKind, SourceItemViewModel> contextFactory;
    private readonly IDocumentCommands _comparePageOrchestrator;
    [ObservableProperty] protected SourceItemViewModel? selectedFileContext;
    [ObservableProperty] protected SourceItemViewModel? source1ItemContext;
    [ObservableProperty] protected SourceItemViewModel? source2ItemContext;
    /// <summary>
    /// Set to 1 when the active document changes and to 2 when the default one changes. A
    /// current-document change leaves it untouched.
    /// </summary>
    [ObservableProperty] protected int selectedItemsTabIndex;
    [ObservableProperty] protected IDocumentItem? orchestratorSelectedSource;
    [ObservableProperty] protected IDocumentItem? orchestratorSource1;
    [ObservableProperty] protected IDocumentItem? orchestratorSource2;

    public ComparisonViewModel(
        SearchViewModel searchContext,
        ComparisonViewModel2 comparisonsContext,
        FileImportViewModel filesContext,
        IEnumerable<ITitled> comparisonSettings,
        Func<ComparisonKind, SourceItemViewModel> resultsContextFactory,
        IDocumentCommands comparePageOrchestrator)
    {
        SearchContext = searchContext ?? throw new ArgumentNullException(nameof(searchContext));
        ComparisonsContext = comparisonsContext ?? throw new ArgumentNullException(nameof(comparisonsContext));
        FilesContext = filesContext ?? throw new ArgumentNullException(nameof(filesContext));
        contextFactory = resultsContextFactory ?? throw new ArgumentNullException(nameof(resultsContextFactory));
        _comparePageOrchestrator = comparePageOrchestrator ?? throw new ArgumentNullException(nameof(comparePageOrchestrator));
        // Each event is tied to one getter: current to the selected source, active to Source1 and
        // default to Source2.
        _comparePageOrchestrator.AddCurrentDocumentChangedHandler(LoadSelectedSource);
        _comparePageOrchestrator.AddActiveDocumentChangedHandler(LoadSource1);
        _comparePageOrchestrator.AddDefaultDocumentChangedHandler(LoadSource2);
        SelectedFileContext = contextFactory.Invoke(ComparisonKind.Selected);
        Source1ItemContext = contextFactory.Invoke(ComparisonKind.Source1);
        Source2ItemContext = contextFactory.Invoke(ComparisonKind.Source2);
    }

    private async void LoadSelectedSource(object? sender, EventArgs e)
    {
        OrchestratorSelectedSource = _comparePageOrchestrator.GetCurrentDocument();
    }

    private async void LoadSource1(object? sender, EventArgs e)
    {
        // The tab switches first, then the document is read fresh from the orchestrator, not from
        // the event arguments.
        SelectedItemsTabIndex = 1;
        OrchestratorSource1 = _comparePageOrchestrator.GetActiveDocument();
    }

    private async void LoadSource2(object? sender, EventArgs e)
    {
        SelectedItemsTabIndex = 2;
        OrchestratorSource2 = _comparePageOrchestrator.GetDefaultDocument();
    }
}
