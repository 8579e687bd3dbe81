/*
 * Declares abstract contracts shared across the program, with no code of their own. They cover
 * byte page buffers, block ciphers and digests, and license records with timestamps, expiry and
 * secrets. They also cover request contexts that carry a status, exception, message, details and
 * owner, plus document selection, transforms, dialogs, logging and several async loaders. Some
 * contracts chain into each other, such as IEnumeratorSource<T> over IResettable, and IOwnerSource
 * with IOwnerHolder.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Selnemex.Bradelix.Serialization;

/// <summary>
/// Being IDisposable, the buffer is disposed by its holder when done, and whatever Duplicate
/// returns is an IPageBuffer with the same duty. Reads hand the byte back through an out parameter,
/// and writes take it by ref.
/// </summary>
internal interface IPageBuffer : IDisposable
{
  int GetLength();
  void ReadByteAt(int index, out byte value);
  void WriteByteAt(int index, ref byte value);
  void Reset();
  IPageBuffer Duplicate();
}

internal interface ICipherSession
{
  int GetBlockSize();
  int GetOutputBlockSize();
  /// <summary>
  /// Takes the input slice given by inputOffset and inputCount and an output buffer starting at
  /// outputOffset; the caller supplies the RandomNumberGenerator. Block size and output block size
  /// are reported separately, so an input block and an output block need not match in length.
  /// </summary>
  int ProcessBlock(byte[] input, int inputOffset, int inputCount, byte[] output, int outputOffset, RandomNumberGenerator random);
}

internal interface IDigestSource
{
  int GetHashSize();
  byte[] ComputeHash();
  long GetTotalBytes();
}

internal interface ITokenFetcher
{
  Task<ReleaseInfo> FetchToken(CancellationToken cancellationToken);
}

internal interface Transform : INotifyPropertyChanged
{
  bool IsEnabled { get; set; }
  ObservableModel SettingsViewModel { get; }
  IDocumentItem Source { get; set; }
  string Summary { get; }
  string Title { get; }
}

internal interface IUriChecker
{
  Task<bool> CheckUriAsync(Uri uri, bool force);
}

internal interface ITransformHost
{
  Transform BackingTransform { get; set; }
  void ApplyTransforms();
}

/// <summary>
/// IEnumerableSource only yields an untyped IResettable. GetEnumerator adds an
/// IEnumeratorSource&lt;T&gt;, which is itself an IResettable, so a typed caller gets the same
/// interface family with a T-typed GetValue.
/// </summary>
internal interface IAsyncEnumerable2<T> : IEnumerableSource
{
  IEnumeratorSource<T> GetEnumerator();
}

internal interface ITokenLoader
{
  Task<ChannelManifest> LoadManifestAsync(CancellationToken cancellationToken);
}

internal interface IRemoteCaller
{
  Task<IRequestContext> CallAsync(string name, object argument, CancellationToken cancellationToken);
}

/// <summary>
/// SettingsViewModel is an IOwnerHolder whose settable Owner is again an IOwnerSource, so a source
/// and its settings can point at each other. AttachSource also takes a document item, but returns a
/// Task, unlike the Source setter.
/// </summary>
internal interface IOwnerSource
{
  IDocumentItem Source { get; set; }
  IOwnerHolder SettingsViewModel { get; }
  string Label { get; }
  Task AttachSource(IDocumentItem source);
}

internal interface IEventSource
{
  Task RefreshAsync(object argument, CancellationToken cancellationToken);
  Task<IReadOnlyList<IDescribed>> LoadItemsAsync(object argument, CancellationToken cancellationToken);
  Task<IReadOnlyList<IDescribed>> LoadGroupsAsync(object argument, CancellationToken cancellationToken);
  event EventHandler<ItemsEventArgs> Changed;
}

internal interface ITextResolver
{
  /// <summary>
  /// The version arrives as three shorts, major, minor and build, beside the lookup key and a
  /// fallback string.
  /// </summary>
  Task<string> ResolveText(short major, short minor, short build, string key, string fallback, CancellationToken cancellationToken);
}

internal interface IItemLoader
{
  Task<IRequestContext> LoadItem(object argument, CancellationToken cancellationToken);
  Task<bool> SaveItem(LicenseInfo item, CancellationToken cancellationToken);
}

internal interface ITextResource : INotifyPropertyChanged
{
  string TextResKey { get; set; }
}

/// <summary>
/// Combines the LicenseInfo contract with ITimestamped and adds two SecureString slots, a secret
/// and a copy, each with its own getter and setter.
/// </summary>
internal interface ISecureCredential : LicenseInfo, ITimestamped
{
  SecureString GetSecret();
  void SetSecret(SecureString value);
  SecureString GetSecretCopy();
  void SetSecretCopy(SecureString value);
}

internal interface IDescribed : ITimestamped
{
  string GetDescription();
}

internal interface IDistanceCalculator
{
  Task<double> CalculateDistance(FrameSnapshot first, FrameSnapshot second, CancellationToken cancellationToken);
}

internal interface IValueProvider
{
  object GetValue();
}

internal interface IValueProvider2<T>
{
  T GetValue();
}

internal interface IOwnerHolder
{
  IOwnerSource Owner { get; set; }
}

internal interface INameProvider
{
  string GetName();
}

/// <summary>
/// SubItems holds ITextResource values, so nested entries can be any text resource, including
/// further IMenuEntry objects, to any depth.
/// </summary>
internal interface IMenuEntry : ITextResource, INotifyPropertyChanged
{
  ICommand Command { get; set; }
  object CommandParameter { get; set; }
  ImageBinary Icon { get; set; }
  bool IsChecked { get; set; }
  bool IsEnabled { get; set; }
  string Text { get; set; }
  ObservableCollection<ITextResource> SubItems { get; set; }
}

internal interface IDelegateInvoker
{
  Task InvokeAsync(Delegate method, object[] arguments);
}

internal interface IDocumentSource
{
  Task CloseAsync(CancellationToken cancellationToken);
  Task<LicenseInfo> LoadAsync(CancellationToken cancellationToken);
  Task<LicenseInfo> ReloadAsync(CancellationToken cancellationToken);
  event EventHandler<StateEventArgs> Saved;
}

internal interface IDisposableScope
{
  void DisposeScope();
}

internal interface ITitled
{
  string Title { get; }
}

internal interface IEnumerableSource
{
  IResettable GetEnumeratorSource();
}

internal interface ILogWriter
{
  void WriteLog(string message, object data, bool persistent, TimeSpan? duration, NotificationKind kind, List<DeferredEntry> entries);
}

internal interface IEnumeratorSource<T> : IResettable, IDisposableScope
{
  /// <summary>
  /// new hides the object-returning GetValue of IResettable, so a caller holding only the
  /// IResettable view still gets an untyped object.
  /// </summary>
  new T GetValue();
}

/// <summary>
/// Keeps three document slots: current, active and default. Each has a getter, add and remove
/// methods for its changed handler, and an async setter.
/// </summary>
internal interface IDocumentCommands
{
  IDocumentItem GetCurrentDocument();
  IDocumentItem GetActiveDocument();
  IDocumentItem GetDefaultDocument();
  void AddCurrentDocumentChangedHandler(EventHandler handler);
  void RemoveCurrentDocumentChangedHandler(EventHandler handler);
  void AddActiveDocumentChangedHandler(EventHandler handler);
  void RemoveActiveDocumentChangedHandler(EventHandler handler);
  void AddDefaultDocumentChangedHandler(EventHandler handler);
  void RemoveDefaultDocumentChangedHandler(EventHandler handler);
  Task SetCurrentDocument(IDocumentItem document);
  Task SetActiveDocument(IDocumentItem document);
  Task SetDefaultDocument(IDocumentItem document);
  /// <summary>
  /// Returns a FluentResults Result, so a failure can travel in the returned value instead of as an
  /// exception.
  /// </summary>
  Task<FluentResults.Result<OpenCvSharp.UMat>> GenerateMaskSafe(IDocumentItem document, OpenCvSharp.UMat input, CancellationToken cancellationToken);
}

internal interface IAsyncNotifier
{
  Task NotifyAsync(object message);
}

internal interface IStateHolder
{
  (LicenseType, ActivationState) GetStates();
  void SetStates(LicenseType licenseType, ActivationState state);
}

internal interface IDialogService
{
  void ShowDialog();
  Task<AsyncActionRunner> ShowAsync(object content, string title, CommandEntry primary, CommandEntry secondary, CommandEntry cancel, bool canClose, Action<ClosingArgs> closing);
  Task<object> ShowOptionsAsync(string title, string message, object defaultValue, IEnumerable<CommandEntry> options, DialogIconKind? icon, bool canClose);
  Task<DialogResult?> ChooseAsync(string title, string message, string details, DialogIcon icon, DialogButton? defaultButton, bool canClose);
  Task<string> ValidateAsync(string title, string message, bool multiline, string initialText, int maxLength, Func<string, Tuple<bool, string>> validate);
}

internal interface ITimestamped
{
  DateTimeOffset? GetTimestamp();
  void SetTimestamp(DateTimeOffset? value);
  bool IsExpired();
  LicenseType GetLicenseType();
  void SetLicenseType(LicenseType value);
  FormatInfo Details { get; }
}

internal interface IResettable
{
  bool IsReset();
  object GetValue();
  void ResetValue();
}

internal interface IRequestHandler
{
  Task<IRequestContext> HandleAsync(object request, CancellationToken cancellationToken);
}

/// <summary>
/// Holds a request's outcome as status, exception, message, details and owner, each with a getter
/// and setter. default(RequestStatus) is Failure, because Failure is the zero member.
/// </summary>
internal interface IRequestContext
{
  RequestStatus GetStatus();
  void SetStatus(RequestStatus status);
  Exception GetException();
  void SetException(Exception exception);
  string GetMessage();
  void SetMessage(string message);
  string GetDetails();
  void SetDetails(string details);
  ITimestamped GetOwner();
  void SetOwner(ITimestamped owner);
}

internal interface IObjectProvider
{
  object GetObject();
}
