/*
 * Shows one document slot of a comparison: the item's kind decides whether it follows the active
 * document (Source1), the default document (Source2) or the current document (Selected). The
 * constructor subscribes to all three document-changed notifications, and each handler reloads
 * Source only when the item's kind matches. Setting Source moves the dirty subscription to the new
 * document, hands that document to the transforms editor and loads its image asynchronously into
 * SourceImage. The commands write back to the document slots, either clearing this kind's slot or
 * copying this item's source into the Source1 or Source2 slot.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

/// <summary>
///     ViewModel dedicado à item de imagem, associando e gerenciando propriedades e transformações.
/// </summary>
internal sealed partial class SourceItemViewModel : ObservableModel {
    private readonly IDialogService dialogService;
    private readonly IDocumentCommands documentCommands;
    [ObservableProperty] protected SourceSelectionViewModel propertiesContext;
    [ObservableProperty] protected TransformEditorViewModel transformsContext;
    /// <summary>
    /// The flags below are derived from this nullable kind, so they are re-notified on each change;
    /// a null kind matches no slot.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsSelected))] [NotifyPropertyChangedFor(nameof(IsSource1))] [NotifyPropertyChangedFor(nameof(IsSource2))] [NotifyPropertyChangedFor(nameof(ShowTransforms))] protected ComparisonKind? kind;
    [ObservableProperty] protected IDocumentItem source;
    [ObservableProperty] protected Bitmap? sourceImage;

    public SourceItemViewModel(
        ComparisonKind kind,
        SourceSelectionViewModel propertiesContext,
        TransformEditorViewModel transformsContext,
        IEnumerable<Func<Transform>> transformFactories,
        IDialogService dialogService,
        IDocumentCommands documentCommands) {
        PropertiesContext = propertiesContext ?? throw new ArgumentNullException(nameof(propertiesContext));
        TransformsContext = transformsContext ?? throw new ArgumentNullException(nameof(transformsContext));
        this.dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        this.documentCommands = documentCommands ?? throw new ArgumentNullException(nameof(documentCommands));

        // The handlers are attached before Kind is set, and each one checks Kind when it runs, so
        // later kind changes need no re-subscription.
        this.documentCommands.AddCurrentDocumentChangedHandler(OnCurrentDocumentChanged);
        this.documentCommands.AddActiveDocumentChangedHandler(OnActiveDocumentChanged);
        this.documentCommands.AddDefaultDocumentChangedHandler(OnDefaultDocumentChanged);
        // Setting Kind first runs OnKindChanged, which forwards the kind to the properties panel
        // before the source is loaded.
        Kind = kind;
        // Loads the initial document for the kind; a null kind leaves Source unset.
        LoadSourceForKind();
    }

    public bool IsSelected {
        get => Kind == ComparisonKind.Selected;
    }

    public bool ShowTransforms {
        // Only the two comparison sources show transforms; Selected and a null kind do not.
        get => IsSource1 || IsSource2;
    }

    public bool IsSource1 {
        get => Kind == ComparisonKind.Source1;
    }

    public bool IsSource2 {
        get => Kind == ComparisonKind.Source2;
    }

    protected void LoadSourceForKind() {
        if (Kind == ComparisonKind.Source1) {
            Source = documentCommands.GetActiveDocument();
            return;
        }

        if (Kind == ComparisonKind.Source2) {
            Source = documentCommands.GetDefaultDocument();
            return;
        }

        if (Kind == ComparisonKind.Selected) {
            Source = documentCommands.GetCurrentDocument();
        }
    }

    private async void OnCurrentDocumentChanged(object? sender, EventArgs e) {
        if (Kind == ComparisonKind.Selected) {
            Source = documentCommands.GetCurrentDocument();
        }
    }

    private async void OnActiveDocumentChanged(object? sender, EventArgs e) {
        if (Kind == ComparisonKind.Source1) {
            Source = documentCommands.GetActiveDocument();
        }
    }

    private async void OnDefaultDocumentChanged(object? sender, EventArgs e) {
        if (Kind == ComparisonKind.Source2) {
            Source = documentCommands.GetDefaultDocument();
        }
    }

    /// <summary>
    /// The transforms panel edits this source, and the image shown is the source with its
    /// transforms applied, reloaded whenever the source becomes dirty.
    /// </summary>
    partial void OnSourceChanged(IDocumentItem? oldValue, IDocumentItem? newValue) {
        // Moving the handler stops dirty notifications from the previous document from reloading
        // this item's image.
        oldValue?.RemoveDirtyHandler(OnSourceDirty);
        newValue?.AddDirtyHandler(OnSourceDirty);
        TransformsContext.Source = newValue;
        // Loads the image once right away, because the new document may never become dirty on its
        // own.
        OnSourceDirty(newValue, EventArgs.Empty);
    }

    private async void OnSourceDirty(object? sender, EventArgs e) {
        // The source is captured before awaiting, so the check below can tell whether Source
        // changed during the load.
        IDocumentItem? source = Source;
        Bitmap? image = null;
        // Any failure while loading or converting leaves image null, so the shown image is cleared
        // instead of left stale.
        try {
            if (source != null) {
                var result = await source.LoadImageAsync(default);
                if (result.IsSuccess && result.Value != null) {
                    // The loaded matrix is disposed once the conversion finishes.
                    using var mat = result.Value;
                    image = await ImageConversions.UMatToBitmapAsync(mat, default);
                }
            }
        } catch (Exception) {
        }

        // A later source may have replaced this one while it loaded; its own load sets the image.
        if (source == Source) {
            SourceImage = image;
        }
    }

    /// <summary>
    /// Runs the source's transforms again; the dirty notification that follows reloads the image.
    /// </summary>
    [RelayCommand]
    public async Task RefreshItemAsync() {
        if (Source != null) {
            await Source.SaveAsync(default);
        }
    }

    partial void OnKindChanged(ComparisonKind? oldValue, ComparisonKind? newValue) {
        // When there is no properties panel, the kind is not forwarded.
        if (PropertiesContext == null) {
            return;
        }

        PropertiesContext.Kind = newValue;
    }

    [RelayCommand]
    public async Task ClearSourceItemAsync() {
        // Clears the slot this kind reads from; a null kind clears nothing.
        if (Kind == ComparisonKind.Selected) {
            await documentCommands.SetCurrentDocument(null);
        } else if (Kind == ComparisonKind.Source1) {
            await documentCommands.SetActiveDocument(null);
        } else if (Kind == ComparisonKind.Source2) {
            await documentCommands.SetDefaultDocument(null);
        }
    }

    [RelayCommand]
    public async Task SetAsSource1ItemAsync() {
        // Copies this item's document, which may be null, into the Source1 slot.
        await documentCommands.SetActiveDocument(Source);
    }

    [RelayCommand]
    public async Task SetAsSource2ItemAsync() {
        // Does the same for the Source2 slot.
        await documentCommands.SetDefaultDocument(Source);
    }
}
