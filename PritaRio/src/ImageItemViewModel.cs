/*
 * Wraps a document item for display. Assigning BackingSource, including in the constructor,
 * reloads the item's image, converts it to an Avalonia bitmap stored in Image, and raises a change
 * notice for DisplayPath.
 */
using System;
using Avalonia.Platform.Storage;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using ImageMagick;
using FluentResults;
using OpenCvSharp;

internal sealed partial class ImageItemViewModel : ObservableModel
{
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DisplayPath))]
    private IDocumentItem backingSource;

    [ObservableProperty]
    private Bitmap? image;

    public ImageItemViewModel(IDocumentItem pImage)
    {
        BackingSource = pImage;
    }

    public string DisplayPath => BackingSource.DisplayPath;

    /// <summary>
    /// Runs as async void. A failed reload leaves Image at its previous value.
    /// </summary>
    async partial void OnBackingSourceChanged(IDocumentItem? oldValue, IDocumentItem newValue)
    {
        var result = await newValue.ReloadImageAsync(default);
        if (result.IsSuccess)
        {
            Image = await ImageConversions.UMatToBitmapAsync(result.Value, default);
        }
    }
}
