/// <summary>
/// Localization keys of the tool tooltips; LocalizationManager translates them where a translation
/// exists.
/// </summary>
internal static class Localizer
{
    internal static class Translation
    {
        public const string Tool_PenTooltip = nameof(Tool_PenTooltip);
        public const string Tool_ColorPickerTooltip = nameof(Tool_ColorPickerTooltip);
        public const string Tool_DrawingEraserNormal = nameof(Tool_DrawingEraserNormal);
    }
}
