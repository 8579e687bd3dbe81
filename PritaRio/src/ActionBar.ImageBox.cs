/*
 * Shows an image with a pointer readout and an annotation overlay, and can merge the annotations
 * into the image for output. Changes to watched properties pass through
 * HandleAvaloniaPropertyChanged: bounds changes refresh the viewport, position changes update the
 * colour under the pointer, tool-mode changes pick the matching descriptor, and image-source
 * changes re-evaluate the annotation file commands. RefreshViewPort stores the viewport before
 * recomputing the pointer position, because the pointer maths reads ViewPort. The annotation layer
 * and the button are found by name each time they are accessed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using UVtools.AvaloniaControls;

/// <summary>
///     Represents a drawable image area within the application, designed to accommodate drawing and editing actions
///     using various tools defined in the ToolDescriptors.
/// </summary>
internal sealed partial class ActionBar : UserControl
{
	/// <summary>
	/// Any change to the annotation collection repaints the overlay; the null-conditional skips
	/// this when the layer is not found.
	/// </summary>
	void OnAnnotationsChanged(object? _, NotifyCollectionChangedEventArgs __)
    {
        AnnotationEditor?.InvalidateVisual();
    }

	/// <summary>The image box that shows <see cref="ImageSource"/>.</summary>
	public AdvancedImageBox ImageBox => imageBox;

	private AnnotationLayer AnnotationEditor => this.FindControl<AnnotationLayer>(EmbeddedStrings.Lookup(-628551204))!;

	/// <summary>The toolbar button that opens the annotations flyout.</summary>
	private Button ActionButton => this.FindControl<Button>(EmbeddedStrings.Lookup(-628551249))!;

	public IReadOnlyList<IconMapping> ToolDescriptors
	{
		get => toolDescriptorCache;
		init => toolDescriptorCache = value;
	}

	public void InvalidateAnnotations()
	{
		AnnotationEditor.InvalidateVisual();
	}

	public Bitmap? GetSourceImage()
    {
		return this.FindControl<AdvancedImageBox>(EmbeddedStrings.Lookup(-628548636))?.Image;
    }

	/// <summary>Returns source plus annotations composited to a single bitmap, or null if no source.</summary>
	public Bitmap? RenderWithAnnotations()
	{
		// With no source there is nothing to compose; with no annotations the source itself is
		// returned, not a copy.
		if (ImageSource is null)
		{
			return null;
		}

		if (Annotations is null)
		{
			return ImageSource;
		}

		var width = ImageSource.PixelSize.Width;
		var height = ImageSource.PixelSize.Height;
		var markerOverlay = new ShapeRenderer();
		// Annotations are drawn at the source's pixel size so both images map one to one onto the
		// target.
		var annotationsBitmap = markerOverlay.RenderToBitmap(Annotations, width, height);

		var renderTarget = new RenderTargetBitmap(new PixelSize(width, height));
		var ctx = renderTarget.CreateDrawingContext();
		
		try
		{
			ctx.DrawImage(ImageSource, new Rect(0, 0, width, height), new Rect(0, 0, width, height));
			ctx.DrawImage(annotationsBitmap, new Rect(0, 0, width, height), new Rect(0, 0, width, height));
		}
		finally
		{
			// Disposing the context ends drawing, so it must happen before Save reads the target.
			if (ctx is IDisposable disposable)
			{
				disposable.Dispose();
			}
		}

		using var ms = new MemoryStream();
		renderTarget.Save(ms);
		// Rewinds so the new Bitmap reads the encoded data from its start.
		ms.Position = 0;
		return new Bitmap(ms);
	}

	Point? GetPointerImagePosition()
	{
		if (imageBox.Image is null) {
            return null;
		}

		Point mouse = imageBox.PointerPosition;
		Vector offset = imageBox.Offset;
		double zoomFactor = imageBox.ZoomFactor;
		// Pointers outside the displayed image area give no position.
		if (!ViewPort.Contains(mouse))
		{
			return null;
		}

		// Pointer X 110, viewport X 10, offset 50, zoom 2: (110 - 10 - 1 + 50) / 2 = 74.5, which
		// is clamped to 0 through Width inclusive and then floored to 74.
		double newX = Math.Floor(Math.Clamp((mouse.X - ViewPort.X - 1 + offset.X) / zoomFactor, 0, imageBox.Image.PixelSize.Width));
		double newY = Math.Floor(Math.Clamp((mouse.Y - ViewPort.Y - 1 + offset.Y) / zoomFactor, 0, imageBox.Image.PixelSize.Height));

		return new Point(newX, newY);
	}

	public void UpdateImagePosition(Point? point)
	{
		// An explicit point wins; null falls back to the pointer.
		Point? newPoint = point ?? GetPointerImagePosition();
		if (newPoint is null)
		{
			// Off the image, the last position is kept unless clearing is enabled.
			if (ClearImagePositionOutsideBounds)
			{
				ImagePosition = null;
			}

			return;
		}

		ImagePosition = newPoint;
	}

	void RefreshViewPort()
	{
		Rect viewPort = imageBox.GetImageViewPort();
		ViewPort = viewPort;
		UpdateImagePosition(null);
		InvalidateAnnotations();
	}

	private bool IsCurrentToolMode(IconMapping descriptor) => descriptor.ToolCategory == ToolMode;

    private bool HasImageSource() => ImageSource is not null;

	private void SetToolMode(AnnotationKind mode)
	{
		ToolMode = mode;
	}

	private void ResetZoom()
	{
		var box = this.FindControl<AdvancedImageBox>(EmbeddedStrings.Lookup(-628548636));
		if (box is not null)
		{
			box.Zoom = 100;
		}
	}

	private void ZoomToFitImage()
	{
		var box = this.FindControl<AdvancedImageBox>(EmbeddedStrings.Lookup(-628548636));
		box?.ZoomToFit();
	}

	private void OnLayoutChanged(object? sender, EventArgs e)
	{
		RefreshViewPort();
	}

	private void HandleAvaloniaPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
	{
		if (e.Property == BoundsProperty)
		{
			RefreshViewPort();
			return;
		}

		if (e.Property == ImagePositionProperty)
		{
			OnImagePositionChanged();
			return;
		}

		if (e.Property == ToolModeProperty)
		{
			// Takes the first descriptor whose category equals the mode, or null if none matches.
			ToolDescriptor = ToolDescriptors.Where(IsCurrentToolMode).FirstOrDefault();
			return;
		}

		if (e.Property == ImageSourceProperty)
		{
			// The annotation file commands are enabled only while an image is shown.
			((RelayCommand)ExportAnnotationsCommand!).NotifyCanExecuteChanged();
			((RelayCommand)ImportAnnotationsCommand!).NotifyCanExecuteChanged();
		}
	}

	/// <summary>
	/// Shows the colour of the pixel under the pointer; off the image the brush is cleared.
	/// </summary>
	private void OnImagePositionChanged()
	{
		var color = ImagePosition is { } position ? GetColorAtPoint(position) : null;
		PointerOverBrush = color is { } value ? new SolidColorBrush(value) : null;
	}

	Color? GetColorAtPoint(Point points)
	{
		var bitmap = imageBox.Image;
		// Coordinates are truncated to whole pixels before the lookup.
		return bitmap is null ? null : BitmapTools.GetPixelColor(bitmap, (int)points.X, (int)points.Y);
	}
}
