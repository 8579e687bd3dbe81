/// <summary>
/// A record with no members, so any two instances compare equal.
/// </summary>
internal sealed record EmptyRecord;
