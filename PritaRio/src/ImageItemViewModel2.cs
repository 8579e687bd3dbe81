/*
 * Holds one nullable Bitmap, which the toolkit turns into a change-notifying Image property.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

internal sealed partial class ImageItemViewModel2 : ObservableModel
{
    [ObservableProperty]
    private Bitmap? _image;
}
