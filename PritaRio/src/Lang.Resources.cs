namespace Lang;

/// <summary>
/// Localization keys of the line annotation readouts; LocalizationManager.Format fills them in
/// where a translation exists. Each key is distinct, so the line tool can tell its anchors apart
/// by key.
/// </summary>
internal static class Resources
{
    public const string Annotation_StartPoint = nameof(Annotation_StartPoint);
    public const string Annotation_EndPoint = nameof(Annotation_EndPoint);
    public const string Annotation_Midpoint = nameof(Annotation_Midpoint);
    public const string Annotation_Distance = nameof(Annotation_Distance);
}
