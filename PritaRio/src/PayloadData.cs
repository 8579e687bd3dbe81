/// <summary>
/// Carries a byte payload, its format string and a secondary-button flag; both reference properties
/// must be set before use.
/// </summary>
internal sealed class PayloadData
{
	public byte[] Data { get; set; } = null!;
	public string Format { get; set; } = null!;
	public bool IsSecondaryButton { get; set; }
}
