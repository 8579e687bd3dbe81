/// <summary>
/// Format details of a timestamped record.
/// </summary>
internal class FormatInfo
{
}
