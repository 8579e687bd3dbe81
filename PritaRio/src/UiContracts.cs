/*
 * Declares the Avalonia-based contracts for drawing input, clipboard, window, file picker and
 * bookmark access, bitmap loading, annotations, image comparison and stitching. The types only
 * describe calls; the platform work lives in the implementing classes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using FluentResults;

/// <summary>
/// Handlers receive raw Avalonia key, pointer and text events, and GetDrawingPhase exposes the
/// resulting DrawingPhase.
/// </summary>
internal interface IInputHandler
{
  DrawingPhase GetDrawingPhase();
  void ResetInput();
  void OnKeyDown(KeyEventArgs e);
  void OnPointerPressed(PointerPressedEventArgs e);
  void OnPointerMoved(PointerEventArgs e);
  void OnPointerReleased(PointerReleasedEventArgs e);
  void OnTextInput(TextInputEventArgs e);
}

internal interface IClipboardService
{
  Task ClearAsync();
  IClipboard GetClipboard();
  Task<byte[]> ReadBytesAsync(string format);
  Task WriteBytesAsync(string format, byte[] data);
  Task<bool> HasFormatAsync(string format, bool exact);
}

internal interface IWindowProvider
{
  Window GetWindow();
  TopLevel GetTopLevel();
}

internal interface IFilePicker
{
  Task<IReadOnlyList<IStorageFile>> OpenFilesAsync(IStorageFolder startLocation, string title, IReadOnlyList<FilePickerFileType> fileTypes, bool allowMultiple);
  Task<IReadOnlyList<IStorageFolder>> OpenFoldersAsync(IStorageFolder startLocation, string title, bool allowMultiple);
  Task<IStorageFile> SaveFileAsync(IStorageFolder startLocation, string title, string suggestedFileName, IReadOnlyList<FilePickerFileType> fileTypes, bool showOverwritePrompt);
}

internal interface IBitmapLoader
{
  Task<Bitmap> LoadBitmapAsync(FrameSnapshot frame, CancellationToken cancellationToken);
}

internal interface IStorageBookmarks
{
  bool IsBookmarkSupported();
  Task<IStorageBookmarkFile> OpenBookmarkFileAsync(string bookmark);
  Task<IStorageFile> OpenFileAsync(string bookmark);
  Task<IStorageFolder> OpenFolderAsync(string bookmark);
}

/// <summary>
/// Equality comes from IEquatable&lt;IAnnotation&gt;, and GetState and SetState move the
/// annotation's state as a JsonElement, so it can be stored and restored.
/// </summary>
internal interface IAnnotation : IEquatable<IAnnotation>, INotifyPropertyChanged
{
  string AnnotationType { get; }
  DrawingPhase DrawingPhase { get; set; }
  bool IsSelected { get; set; }
  Avalonia.Media.Color AnchorColor { get; set; }
  Avalonia.Media.Color StrokeColor { get; set; }
  int StrokeThickness { get; set; }
  string Title { get; }
  JsonElement GetState();
  void SetState(JsonElement state);
}

internal interface IImageComparer
{
  /// <summary>
  /// The outcome is a FluentResults Result rather than a value, with the threshold, timeout and
  /// highlight flag passed in by the caller.
  /// </summary>
  Task<Result> CompareImagesAsync(Bitmap first, Bitmap second, string outputPath, int threshold, TimeSpan timeout, bool highlight, CancellationToken cancellationToken);
}

internal interface IImageStitcher
{
  /// <summary>
  /// Reports Metrics through IProgress while running and returns a list of lists of ScaleContext.
  /// </summary>
  Task<List<List<ScaleContext>>> StitchAsync(IReadOnlyList<IStorageFile> files, IProgress<Metrics> progress, CancellationToken cancellationToken);
}
