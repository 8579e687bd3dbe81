/*
 * Immutable pairing of an annotation kind, a Material icon kind and a display label. All three are
 * fixed in the constructor and exposed read-only.
 */
using Material.Icons;

internal sealed class IconMapping {
    private readonly AnnotationKind _kind;
    private readonly MaterialIconKind _iconKind;
    private readonly string _label;

    public IconMapping(AnnotationKind kind, MaterialIconKind iconKind, string title) { this._kind = kind; this._iconKind = iconKind; this._label = title; }

    public AnnotationKind ToolCategory => _kind;

    public MaterialIconKind IconKind => _iconKind;

    public string ToolName => _label;
}
