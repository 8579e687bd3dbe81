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
  None = Unknown,
  Perpetual = 1,
  Trial = 2,
  Subscription = 3,
  Free = 4,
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

/// <summary>
/// One source of the comparison. The callers name each kind in three ways: Source1 is the active
/// document (Table), Source2 the default one (SVG), Selected the current one, Comparison the
/// comparison source (TwoD).
/// </summary>
internal enum ComparisonKind
{
  Source1,
  Source2,
  Selected,
  Comparison,
  Active = Source1,
  Table = Source1,
  Default = Source2,
  SVG = Source2,
  Current = Selected,
  TwoD = Comparison,
}

/// <summary>
/// Stage of drawing an annotation; each tool names the three stages in its own words.
/// </summary>
internal enum DrawingPhase
{
  None,
  InProgress,
  Completed,
  Idle = None,
  NotStarted = None,
  Drawing = InProgress,
  IsDrawing = InProgress,
  FirstSet = InProgress,
  Radius = InProgress,
  Done = Completed,
  Finished = Completed,
  Placed = Completed,
  HasDrawn = Completed,
  SecondSet = Completed,
  NormalHold = Completed,
}

internal enum DialogIconKind { Error, UnexpectedError, Failed, Success, Warning, Information, Question }

internal enum NotificationKind { Error, Information, Success, Warning }

internal enum DialogIcon { None, Error, Success, Information, Question, Warning }

internal enum DialogButton { Ok, OkCancel, YesNo, YesNoCancel, AbortRetryIgnore, RetryCancel, Close }

internal enum DialogResult { None, Ok, Cancel, No, Yes, Retry }

internal enum RequestStatus { Failure, Success, Unchanged }

internal enum DropPosition { None, Before, After, Inside }

internal enum FeatureMethod { SIFT, AKAZE, Fast }

internal enum DiffMode { Low, Medium, High, Higher, Grayscale }

internal enum EqualizeMode { None, Histogram, CLAHE, HISTOGRAM_EQUALIZATION = Histogram }

internal enum EdgeLevel { Fine, Coarse, NONE = Fine, AGGRESSIVE = Coarse }

internal enum ScaleMode { Fit }

internal enum ColorMode { Color, Grayscale }

/// <summary>
/// Order matches the search mode list of the folder search view.
/// </summary>
internal enum SearchMode { FindSimilarAccurate, FindSimilarFast, FindSimilarToReference, FindExactDataMatches, FindExactFileMatches }

internal enum CompareMode { Equal, NotEqual, GreaterThan, GreaterOrEqual, LessThan, LessOrEqual }

internal enum ActivationMode { File, Folder, Both }

[Flags]
internal enum LoaderFlags { None = 0, Initialized = 1 }
