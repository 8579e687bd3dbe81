using System;
using System.Threading;
using System.Threading.Tasks;
using FluentResults;
using OpenCvSharp;

/// <summary>
/// Holds the documents of the comparison page: the active document is source 1, the default
/// document is source 2 and the current document is the item selected in the list. One shared
/// instance serves every view model. Each setter raises its own event, also when the value is
/// cleared with null: ActiveChanged for the current document, Closed for the active one and
/// Changed for the default one.
/// </summary>
internal sealed class ComparePageOrchestrator : IDocumentCommands
{
    private IDocumentItem? _currentDocument;
    private IDocumentItem? _activeDocument;
    private IDocumentItem? _defaultDocument;

    private EventHandler? _currentDocumentChanged;
    private EventHandler? _activeDocumentChanged;
    private EventHandler? _defaultDocumentChanged;

    public IDocumentItem GetCurrentDocument() => _currentDocument!;

    public IDocumentItem GetActiveDocument() => _activeDocument!;

    public IDocumentItem GetDefaultDocument() => _defaultDocument!;

    public void AddCurrentDocumentChangedHandler(EventHandler handler) => _currentDocumentChanged += handler;

    public void RemoveCurrentDocumentChangedHandler(EventHandler handler) => _currentDocumentChanged -= handler;

    public void AddActiveDocumentChangedHandler(EventHandler handler) => _activeDocumentChanged += handler;

    public void RemoveActiveDocumentChangedHandler(EventHandler handler) => _activeDocumentChanged -= handler;

    public void AddDefaultDocumentChangedHandler(EventHandler handler) => _defaultDocumentChanged += handler;

    public void RemoveDefaultDocumentChangedHandler(EventHandler handler) => _defaultDocumentChanged -= handler;

    /// <summary>
    /// Sets the current (selected) document.
    /// </summary>
    public Task SetCurrentDocument(IDocumentItem document)
    {
        _currentDocument = document;
        _currentDocumentChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Sets the active document, source 1.
    /// </summary>
    public Task SetActiveDocument(IDocumentItem document)
    {
        _activeDocument = document;
        _activeDocumentChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Sets the default document, source 2.
    /// </summary>
    public Task SetDefaultDocument(IDocumentItem document)
    {
        _defaultDocument = document;
        _defaultDocumentChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Keeps the pixels of the input that match the document's image and clears the others. With
    /// no document the input passes through; failures are returned in the result, never thrown.
    /// </summary>
    public async Task<Result<UMat>> GenerateMaskSafe(IDocumentItem document, UMat input, CancellationToken cancellationToken)
    {
        if (document is null)
        {
            return Result.Ok(input);
        }

        try
        {
            Result<UMat> reference = await document.ReloadImageAsync(cancellationToken);
            if (reference.IsFailed)
            {
                return reference;
            }

            using UMat referenceImage = reference.Value;
            if (referenceImage.Size() != input.Size() || referenceImage.Channels() != input.Channels())
            {
                return Result.Fail("The image and the file do not have the same size and channels.");
            }

            using UMat difference = new();
            using UMat gray = new();
            using UMat mask = new();
            Cv2.Absdiff(input, referenceImage, difference);
            Cv2.CvtColor(difference, gray, difference.Channels() == 4 ? ColorConversionCodes.BGRA2GRAY : ColorConversionCodes.BGR2GRAY);
            Cv2.Threshold(gray, mask, 0, 255, ThresholdTypes.BinaryInv);

            UMat output = new(input.Size(), input.Type(), Scalar.All(0));
            input.CopyTo(output, mask);
            return Result.Ok(output);
        }
        catch (Exception ex)
        {
            return Result.Fail(ex.Message);
        }
    }
}
