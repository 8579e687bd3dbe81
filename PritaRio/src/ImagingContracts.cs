/*
 * Declares the OpenCvSharp-based contracts: a processor that combines a source and a reference
 * UMat, and a Transform that turns a UMat into a Result<UMat>. The third is a document item that
 * loads, reloads and saves its image, keeps its transform list and accepts dirty and refresh
 * handlers.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using FluentResults;
using OpenCvSharp;

internal interface IImageProcessor
{
  Task<UMat> ProcessImageAsync(UMat source, UMat reference, double factor, bool invert, CancellationToken cancellationToken);
}

internal interface IProcessedSource : Transform, INotifyPropertyChanged
{
  Task<Result<UMat>> ProcessAsync(UMat source, CancellationToken cancellationToken);
}

internal interface IDocumentItem : INotifyPropertyChanged
{
  string DisplayPath { get; }
  string MimeType { get; }
  ObservableCollection<Transform> Transforms { get; }
  void AddDirtyHandler(System.EventHandler handler);
  void RemoveDirtyHandler(System.EventHandler handler);
  void AddRefreshHandler(System.EventHandler handler);
  void RemoveRefreshHandler(System.EventHandler handler);
  Task<Result<UMat>> LoadImageAsync(CancellationToken cancellationToken);
  Task<Result<UMat>> ReloadImageAsync(CancellationToken cancellationToken);
  Task<Result> SaveAsync(CancellationToken cancellationToken);
}
