/*
 * A templated control that cross-fades between two bitmaps. Changes to Reveal, BeforeSource or
 * AfterSource go through RequestUpdate. RequestUpdate either rebuilds CompositeImage at once, or
 * restarts a dispatcher timer so that a burst of changes leads to a single rebuild after the
 * interval. UpdateComposite fills in a missing source, checks that the two sources match in size,
 * DPI and format, and then shows the before image, the after image or a per-byte weighted blend.
 * The timer is created on first use and torn down when the control leaves the visual tree.
 */
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

internal sealed class RevealImageControl : TemplatedControl
{
    public static readonly StyledProperty<Bitmap?> AfterSourceProperty =
        AvaloniaProperty.Register<RevealImageControl, Bitmap?>(nameof(AfterSource));

    public static readonly StyledProperty<IList<IAnnotation>?> AnnotationsProperty =
        AvaloniaProperty.Register<RevealImageControl, IList<IAnnotation>?>(nameof(Annotations));

    public static readonly StyledProperty<Bitmap?> BeforeSourceProperty =
        AvaloniaProperty.Register<RevealImageControl, Bitmap?>(nameof(BeforeSource));

    public static readonly StyledProperty<IImage?> CompositeImageProperty =
        AvaloniaProperty.Register<RevealImageControl, IImage?>(nameof(CompositeImage));

    /// <summary>
    /// Defaults to 50 ms. The class handler pushes later changes into a timer that already exists.
    /// </summary>
    public static readonly StyledProperty<TimeSpan> DebounceIntervalProperty =
        AvaloniaProperty.Register<RevealImageControl, TimeSpan>(nameof(DebounceInterval), TimeSpan.FromMilliseconds(50),
            false, BindingMode.TwoWay);

    /// <summary>
    /// Weight of the after image. Values at or below 0 show BeforeSource unchanged, and values at
    /// or above 1 show AfterSource unchanged.
    /// </summary>
    public static readonly StyledProperty<double> RevealProperty =
        AvaloniaProperty.Register<RevealImageControl, double>(nameof(Reveal), 0d, false, BindingMode.TwoWay);

    public static readonly StyledProperty<bool> UseDebounceProperty =
        AvaloniaProperty.Register<RevealImageControl, bool>(nameof(UseDebounce), true, false, BindingMode.TwoWay);

    private DispatcherTimer? _debounceTimer;
    /// <summary>
    /// Kept as one delegate instance so that the -= in RestartDebounceTimer and
    /// OnDetachedFromVisualTree removes the same subscription that += added.
    /// </summary>
    private readonly EventHandler _debounceTickHandler;

    static RevealImageControl()
    {
        // Only these three properties trigger a rebuild. Changing Annotations or UseDebounce does
        // not recompute CompositeImage.
        AvaloniaObjectExtensions.AddClassHandler<RevealImageControl>(RevealProperty.Changed,
            (control, _) => control.RequestUpdate());

        AvaloniaObjectExtensions.AddClassHandler<RevealImageControl>(BeforeSourceProperty.Changed,
            (control, _) => control.RequestUpdate());

        AvaloniaObjectExtensions.AddClassHandler<RevealImageControl>(AfterSourceProperty.Changed,
            (control, _) => control.RequestUpdate());

        AvaloniaObjectExtensions.AddClassHandler<RevealImageControl>(DebounceIntervalProperty.Changed,
            (control, _) =>
            {
                // With no timer yet, nothing changes here, because RestartDebounceTimer reads the
                // current DebounceInterval when it creates the timer.
                if (control._debounceTimer != null)
                {
                    control._debounceTimer.Interval = control.DebounceInterval;
                }
            });
    }

    public RevealImageControl()
    {
        _debounceTickHandler = new EventHandler(OnDebounceTimerTick);
    }

    public Bitmap? AfterSource
    {
        get => GetValue(AfterSourceProperty);
        set => SetValue(AfterSourceProperty, value);
    }

    public IList<IAnnotation>? Annotations
    {
        get => GetValue(AnnotationsProperty);
        set => SetValue(AnnotationsProperty, value);
    }

    public Bitmap? BeforeSource
    {
        get => GetValue(BeforeSourceProperty);
        set => SetValue(BeforeSourceProperty, value);
    }

    public IImage? CompositeImage
    {
        get => GetValue(CompositeImageProperty);
        // Only UpdateComposite writes this.
        private set => SetValue(CompositeImageProperty, value);
    }

    public TimeSpan DebounceInterval
    {
        get => GetValue(DebounceIntervalProperty);
        set => SetValue(DebounceIntervalProperty, value);
    }

    public double Reveal
    {
        get => GetValue(RevealProperty);
        set => SetValue(RevealProperty, value);
    }

    public bool UseDebounce
    {
        get => GetValue(UseDebounceProperty);
        set => SetValue(UseDebounceProperty, value);
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);

        // Builds the first composite directly, without going through the debounce timer.
        UpdateComposite();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        // Stopping and unsubscribing keeps a detached control from rebuilding on a later tick.
        // Clearing the field makes the next RequestUpdate create a fresh timer.
        if (_debounceTimer != null)
        {
            _debounceTimer.Stop();
            _debounceTimer.Tick -= _debounceTickHandler;
            _debounceTimer = null;
        }
    }

    private void RequestUpdate()
    {
        if (UseDebounce)
        {
            RestartDebounceTimer();
        }
        else
        {
            UpdateComposite();
        }
    }

    private void RestartDebounceTimer()
    {
        _debounceTimer ??= new DispatcherTimer
        {
            Interval = DebounceInterval
        };
        // Removing before adding leaves exactly one subscription, however many times this runs.
        _debounceTimer.Tick -= _debounceTickHandler;
        _debounceTimer.Tick += _debounceTickHandler;
        // Stop then Start restarts the countdown. With a 50 ms interval, three Reveal changes 20
        // ms apart give one update, 50 ms after the last change.
        _debounceTimer.Stop();
        _debounceTimer.Start();
    }

    private void OnDebounceTimerTick(object? sender, EventArgs e)
    {
        // Stopping makes the timer one-shot, so each restart yields at most one rebuild.
        _debounceTimer?.Stop();
        UpdateComposite();
    }

    private void UpdateComposite()
    {
        if (BeforeSource == null && AfterSource == null)
        {
            CompositeImage = null;
            return;
        }

        if (BeforeSource == null && AfterSource != null)
        {
            // Setting a source raises its Changed handler, which re-enters RequestUpdate. The
            // nested pass sees both sources set.
            BeforeSource = BitmapTools.CreateBlankBitmap(AfterSource);
        }

        else if (AfterSource == null && BeforeSource != null)
        {
            AfterSource = BitmapTools.CreateBlankBitmap(BeforeSource);
        }

        try
        {
            // By this point the branches above have assigned whichever source was missing, so
            // neither is expected to be null.
            if (BeforeSource!.PixelSize != AfterSource!.PixelSize ||
                BeforeSource.Dpi != AfterSource.Dpi)
            {
                throw new ArgumentException("Source images must share the same pixel geometry.");
            }

            if (BeforeSource.Format != AfterSource.Format)
            {
                throw new ArgumentException("Source images must share the same pixel format.");
            }

            // The two ends return the source bitmap itself, so no pixels are copied or blended.
            if (Reveal <= 0d)
            {
                CompositeImage = BeforeSource;
            }
            else if (Reveal >= 1d)
            {
                CompositeImage = AfterSource;
            }
            else
            {
                CompositeImage = BlendImages(BeforeSource, AfterSource, Reveal);
            }
        }
        catch (Exception)
        {
            // Any failure lands here, including the mismatch checks above and the
            // unsupported-format throw in BlendImages. The control then shows nothing instead of
            // raising the error.
            CompositeImage = null;
        }
    }

    private IImage? BlendImages(Bitmap before, Bitmap after, double reveal)
    {
        PixelFormat? format = before.Format;
        int width = before.PixelSize.Width;
        int height = before.PixelSize.Height;
        int bytesPerPixel;
        // Only Bgra8888 is handled. UpdateComposite has already ensured that both sources share
        // this format.
        if (format == PixelFormat.Bgra8888)
        {
            bytesPerPixel = 4;
        }
        // https://docs.avaloniaui.net/guides/platform-features/pixel-buffer
        // Collect information about the pixel data and separate our images into byte[] arrays.
        // Format was qualified as PixelFormat.Bgra8888.
        else
        {
            throw new NotSupportedException($"Unsupported pixel format: {format}");
        }

        // Rows are treated as tightly packed. A 100×50 image gives a stride of 400 bytes and
        // 20,000 bytes per buffer.
        int stride = width * bytesPerPixel;
        byte[] beforePixels = new byte[height * stride];
        byte[] afterPixels = new byte[height * stride];
        byte[] blendedPixels = new byte[height * stride];
        // Pinning keeps each array at a fixed address while CopyPixels writes into it. The finally
        // block releases the pins even if a copy throws.
        GCHandle beforeHandle = GCHandle.Alloc(beforePixels, GCHandleType.Pinned);
        GCHandle afterHandle = GCHandle.Alloc(afterPixels, GCHandleType.Pinned);
        try
        {
            before.CopyPixels(new PixelRect(0, 0, width, height), beforeHandle.AddrOfPinnedObject(), beforePixels.Length, stride);
            after.CopyPixels(new PixelRect(0, 0, width, height), afterHandle.AddrOfPinnedObject(), afterPixels.Length, stride);
        }
        finally
        {
            beforeHandle.Free();
            afterHandle.Free();
        }

        // https://docs.avaloniaui.net/guides/platform-features/pixel-buffer
        // Blend together the bytes of our images with respect to desired reveal percentage.
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // Byte offset of the pixel's first channel. At x = 3, y = 2 with stride 400, the
                // offset is 812.
                int index = y * stride + x * bytesPerPixel;
                double afterWeight = reveal;
                // The weights sum to 1. With reveal 0.25, channel values 200 (before) and 40
                // (after) give 200×0.75 + 40×0.25 = 160, and the byte cast truncates any fraction.
                double beforeWeight = 1d - afterWeight;

                blendedPixels[index] = (byte)(beforePixels[index] * beforeWeight + afterPixels[index] * afterWeight);
                blendedPixels[index + 1] = (byte)(beforePixels[index + 1] * beforeWeight + afterPixels[index + 1] * afterWeight);
                blendedPixels[index + 2] = (byte)(beforePixels[index + 2] * beforeWeight + afterPixels[index + 2] * afterWeight);
                // Alpha is blended with the same weights as the colour channels.
                blendedPixels[index + 3] = (byte)(beforePixels[index + 3] * beforeWeight + afterPixels[index + 3] * afterWeight);
            }
        }

        // The output keeps the before image's DPI and is tagged as premultiplied Bgra8888.
        WriteableBitmap result = new(new PixelSize(width, height), before.Dpi,
            PixelFormat.Bgra8888, AlphaFormat.Premul);
        using ILockedFramebuffer framebuffer = result.Lock();
        // The whole buffer goes into the locked framebuffer in one copy. The using releases the
        // lock when the method returns.
        Marshal.Copy(blendedPixels, 0, framebuffer.Address, blendedPixels.Length);
        return result;
    }
}
