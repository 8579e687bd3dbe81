/// <summary>
/// Stored as int; zero is the default for an unset state, so new values must not reuse zero.
/// </summary>
internal enum ActivationState : int
{
  Unknown = 0,
  Active = 1,
  Expired = 2,
  Revoked = 3,
}

internal enum LicenseType : int
{
  Unknown = 0,
  Perpetual = 1,
  Trial = 2,
  Subscription = 3,
}

/// <summary>
/// Numeric values may be persisted or compared, so keep existing numbers when adding kinds.
/// </summary>
internal enum AnnotationKind : int
{
  None = 0,
  Info = 1,
  Edit = 2,
  Delete = 3,
  Line = 4,
  Rectangle = 5,
  Circle = 6,
  Angle = 7,
  Polygon = 8,
  Text = 9,
  Color = 10,
}

internal struct PositionPair
{
  public int Row;
  public int Column;
}
