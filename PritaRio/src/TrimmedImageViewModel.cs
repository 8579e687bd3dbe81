/*
 * Crops a fixed border, given as an Avalonia Thickness, off an OpenCV UMat and returns a copy of
 * the inner region as a FluentResults result. The constructor registers this object as the backing
 * transform of a TrimViewModel, so that each property change makes the settings rerun
 * ApplyTransforms. Each property raises changing and changed notifications only when the new value
 * differs from the stored one. ProcessAsync reports cancellation and exceptions as failed results
 * instead of throwing them.
 */
using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Metadata;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FluentResults;
using OpenCvSharp;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

internal sealed class TrimmedImageViewModel : ObservableObject, IProcessedSource, Transform
{
    public TrimmedImageViewModel(TrimViewModel settings)
    {
        _ = settings ?? throw new ArgumentNullException(nameof(settings));
        this.SettingsViewModel = settings;
        // This assignment must come before the subscription below, because that line subscribes
        // through BackingTransform and so needs it to be this object.
        settings.BackingTransform = this;
        settings.BackingTransform.PropertyChanged += (s, e) => settings.ApplyTransforms();
        Title = LocalizationManager.GetDefaultInstance().Translate("transform_title_trim");
    }

    /// <inheritdoc/>
    public async Task<Result<UMat>> ProcessAsync(UMat? source, CancellationToken cancel = default)
    {
        try
        {
            // A cancelled token yields a failure with an empty message. The token is checked again
            // between the steps below.
            if (cancel.IsCancellationRequested) return Result.Fail(string.Empty);
            // A null source passes through as a successful result that holds null.
            if (source == null) return Result.Ok(source!);
            var thick = this.TrimThickness;
            var srcW = source.Width;
            var srcH = source.Height;
            // Thickness values are truncated to int. For example, a 640x480 source with Left 10,
            // Right 20, Top 5 and Bottom 5 gives the rectangle (10, 5, 610, 470).
            int left = (int)thick.Left;
            int top = (int)thick.Top;
            int cropW = srcW - (int)thick.Left - (int)thick.Right;
            int cropH = srcH - (int)thick.Top - (int)thick.Bottom;
            // Borders that leave no width or height throw here, and the catch below returns that
            // as a failure.
            if (cropW <= 0 || cropH <= 0)
                throw new ArgumentException(LocalizationManager.GetDefaultInstance().Translate("ImageProcessing_Trim_ArgumentException"), nameof(thick));
            if (cancel.IsCancellationRequested) return Result.Fail(string.Empty);
            var roi = new OpenCvSharp.Rect(left, top, cropW, cropH);
            roi = Geometry.ClampRectToBounds(roi, new OpenCvSharp.Size(source!.Width, source!.Height));
            // The same check is repeated on the rectangle after it has been clamped to the source
            // size.
            if (roi.Width <= 0 || roi.Height <= 0)
                throw new ArgumentException(LocalizationManager.GetDefaultInstance().Translate("ImageProcessing_Trim_ArgumentException"), nameof(thick));
            if (cancel.IsCancellationRequested) return Result.Fail(string.Empty);
            // The view refers to the source's region and is disposed on return, so the pixels are
            // copied into dst, which the caller then owns.
            using var view = new UMat(source!, roi);
            var dst = new UMat(UMatUsageFlags.None);
            view.CopyTo(dst);
            if (cancel.IsCancellationRequested)
            {
                // On a late cancellation, the copy made above is disposed before the failure is
                // returned.
                dst.Dispose();
                return Result.Fail(string.Empty);
            }
            return Result.Ok(dst);
        }
        catch (Exception ex)
        {
            // Any exception becomes a failure that carries its message.
            return Result.Fail(ex.Message);
        }
    }
    /// <summary>
    /// The trim is enabled by default.
    /// </summary>
    public bool IsEnabled
    {
        get;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(field, value))
            {
                OnPropertyChanging(nameof(IsEnabled));
                field = value;
                OnPropertyChanged(nameof(IsEnabled));
            }
        }
    } = true;
    public ObservableModel SettingsViewModel
    {
        get;
        set
        {
            if (!EqualityComparer<ObservableModel>.Default.Equals(field, value))
            {
                OnPropertyChanging(nameof(SettingsViewModel));
                field = value;
                OnPropertyChanged(nameof(SettingsViewModel));
            }
        }
    }
    public IDocumentItem? Source
    {
        get;
        set
        {
            if (!EqualityComparer<IDocumentItem?>.Default.Equals(field, value))
            {
                OnPropertyChanging(nameof(Source));
                field = value;
                OnPropertyChanged(nameof(Source));
            }
        }
    }
    public string? Summary
    {
        get;
        set
        {
            if (!EqualityComparer<string?>.Default.Equals(field, value))
            {
                OnPropertyChanging(nameof(Summary));
                field = value;
                OnPropertyChanged(nameof(Summary));
            }
        }
    }
    public string Title
    {
        get;
        [MemberNotNull("_title")]
        set
        {
            if (!EqualityComparer<string>.Default.Equals(field, value))
            {
                OnPropertyChanging(nameof(Title));
                field = value;
                OnPropertyChanged(nameof(Title));
            }
        }
    }
    /// <summary>
    /// Because of the handler set in the constructor, a changed thickness also makes the settings
    /// reapply their transforms.
    /// </summary>
    public Thickness TrimThickness
    {
        get;
        set
        {
            if (!EqualityComparer<Thickness>.Default.Equals(field, value))
            {
                OnPropertyChanging(nameof(TrimThickness));
                field = value;
                OnPropertyChanged(nameof(TrimThickness));
            }
        }
    }
}
