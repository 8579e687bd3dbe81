/*
 * Desaturates a BGRA image by an adjustable amount as one step of a transform pipeline, and
 * reports the outcome as a Result instead of throwing. The constructor makes this object its
 * settings' backing transform, so any property change reruns the settings' transforms.
 * ProcessAsync screens cancellation, null input and pixel type, then runs Blend on the thread
 * pool. Blend mixes a grayscale copy with the source and restores the source alpha.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using FluentResults;
using OpenCvSharp;

internal sealed partial class ColorScaleViewModel
	: ObservableObject, IProcessedSource, Transform
{
	[ObservableProperty]
	private bool m_isEnabled = true;

	[ObservableProperty]
	private ObservableModel? m_settingsViewModel;

	[ObservableProperty]
	private IDocumentItem? m_source;

	[ObservableProperty]
	private string? m_summary;

	[ObservableProperty]
	private string? m_title;

	/// <summary>
	/// Share of the original color that is kept: 1 leaves colors unchanged and 0 gives full
	/// grayscale.
	/// </summary>
	[ObservableProperty]
	private float m_colorScale = 1f;

	/*****************************************************************************/

	public ColorScaleViewModel(ColorTransformViewModel settings)
	{
		SettingsViewModel = settings
			?? throw new ArgumentNullException(nameof(settings));

		settings.BackingTransform = this;
		// Any observable property raised here, ColorScale included, makes the settings reapply the
		// transforms.
		settings.BackingTransform.PropertyChanged += (_, _) => settings.ApplyTransforms();

		Title = LocalizationManager.GetDefaultInstance().Translate("ColorScale");
	}

	/*****************************************************************************/

	public async Task<Result<UMat>> ProcessAsync(UMat image, CancellationToken token = default)
	{
		try
		{
			if (token.IsCancellationRequested)
				return Result.Fail(string.Empty);

			// A null image passes through as a successful Result that holds null.
			if (image is null)
				return Result.Ok(image);

			// Other pixel types throw here, and the general catch below turns the exception into a
			// failed Result carrying its message.
			if (image.Type() != MatType.CV_8UC4
				)throw new NotSupportedException(
					$"Expected image of type {MatType.CV_8UC4} got {image.Type()}."
				);

			return await Task
				.Run(() => Blend(image, token), token)
				.ConfigureAwait(false);
		}
		catch (OperationCanceledException)
		{
			return Result.Fail(string.Empty);
		}
		catch (Exception e)
		{
			return Result.Fail(e.Message);
		}
	}

	/*****************************************************************************/

	private Result<UMat> Blend(UMat src, CancellationToken c)
	{
		c.ThrowIfCancellationRequested();

		using var grayImage = new UMat();
		Cv2.CvtColor(src, grayImage, ColorConversionCodes.BGRA2GRAY);

		using var grayBgraImage = new UMat();
		Cv2.CvtColor(grayImage, grayBgraImage, ColorConversionCodes.GRAY2BGRA);

		c.ThrowIfCancellationRequested();

		var weight = 1 - ColorScale;
		var desaturated = new UMat();
		// Each pixel becomes gray*weight + src*ColorScale, so with ColorScale 0.5 a channel of 200
		// over a gray of 100 becomes 150.
		Cv2.AddWeighted(grayBgraImage, weight, src, 1 - weight, 0, desaturated);
		c.ThrowIfCancellationRequested();

		Mat[] srcChannels;
		Mat[] colorChannels;

		using (var srcMat = src.GetMat(AccessFlag.READ))
		using (var colorMat = desaturated.GetMat(AccessFlag.READ))
		{
			Cv2.Split(srcMat, out srcChannels);
			Cv2.Split(colorMat, out colorChannels);
		}

		//	Keep the alpha channel of the source image.
		colorChannels[3].Dispose();
		// The gray BGRA copy is opaque, and that alpha was blended in, so the source alpha is
		// moved here and is later disposed with colorChannels.
		colorChannels[3] = srcChannels[3];

		srcChannels[0].Dispose();
		srcChannels[1].Dispose();
		srcChannels[2].Dispose();

		var outmat = new UMat();
		using (var temp = new Mat())
		{
			Cv2.Merge(colorChannels, temp);
			temp.CopyTo(outmat);
		}

		foreach (var m in colorChannels) m.Dispose();

		desaturated.Dispose();

		return Result.Ok(outmat);
	}
}
