/*
 * Base for annotations whose drawing properties are observable, generated by the toolkit from the
 * partial declarations, with default colors taken from AnnotationLayer. Subclasses supply their
 * type name, JSON state and content comparison.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Text.Json;

internal abstract partial class AnnotationBase : ObservableObject, IAnnotation, System.IEquatable<IAnnotation>
{
    public abstract string AnnotationType
    {
        get;
    }

    public abstract JsonElement GetState();
    public abstract void SetState(JsonElement state);
    protected abstract bool IsContentEqual(IAnnotation other);
    protected abstract int GetContentHashCode();

    [ObservableProperty]
    public partial Color AnchorColor { get; set; } = AnnotationLayer.SelectionFillColor;

    [ObservableProperty]
    public partial DrawingPhase DrawingPhase { get; set; }
    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    [ObservableProperty]
    public partial Color StrokeColor { get; set; } = AnnotationLayer.HoverHighlightColor;

    [ObservableProperty]
    public partial int StrokeThickness { get; set; } = 1;

    [ObservableProperty]
    public partial string Title { get; set; } = string.Empty;
    public override bool Equals(object? obj)
    {
        IAnnotation? annotation = obj as IAnnotation;
        bool equal;
        if (annotation == null)
        {
            equal = false;
        }
        else
        {
            equal = Equals(annotation);
        }
        return equal;
    }

    /// <summary>
    /// Runtime types must match exactly, so a subclass instance never equals a base-type instance
    /// with the same content; only then is the content compared.
    /// </summary>
    public bool Equals(IAnnotation? other)
    {
        bool result;
        if (other == null)
        {
            result = false;
        }
        else if (other.GetType() != base.GetType())
        {
            result = false;
        }
        else
        {
            result = IsContentEqual(other);
        }
        return result;
    }

    /// <summary>
    /// Mixing the runtime type into the hash keeps it consistent with Equals, provided each
    /// subclass hashes the same content it compares.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(
        base.GetType(),
        GetContentHashCode());
}
