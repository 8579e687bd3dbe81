#if !BROWSER
using System;
using OpenCvSharp;

internal static class AlphaCompositor
{
    public static void RunOnTransparentLayer(UMat image, Action<UMat> drawing)
    {
        using var alpha = new UMat(image.Size(), MatType.CV_8UC4);

        alpha.SetTo(new Scalar(0, 0, 0, 0));
        drawing(alpha);
        ApplyAlpha(image, alpha);
    }

    private static void ApplyAlpha(UMat image, UMat alpha)
    {
        using var src = alpha.GetMat(AccessFlag.READ);
        var channels = src.Split();

        var b = channels[0];
        var g = channels[1];
        var r = channels[2];
        var a = channels[3];
        using var alphaUnit = new UMat();

        using (var aUnit = new UMat())
        {
            a.CopyTo(aUnit);
            aUnit.ConvertTo(alphaUnit, MatType.CV_32FC1, 1.0 / 255.0);
        }

        using var alphaSrcMat = alphaUnit.GetMat(AccessFlag.READ);

        using var alpha3Mat = new Mat();
        Cv2.Merge(new[] { alphaSrcMat, alphaSrcMat, alphaSrcMat }, alpha3Mat);
        using var alpha3Unit = new UMat();
        alpha3Mat.CopyTo(alpha3Unit);

        using var imageMat = image.GetMat(AccessFlag.RW);
        var imageChannels = imageMat.Split();
        var imageAlpha = imageChannels[3];

        using var imageBgrMat = new Mat();
        Cv2.Merge(new[] { imageChannels[0], imageChannels[1], imageChannels[2] }, imageBgrMat);
        using var imageBgrUnit = new UMat();
        imageBgrMat.CopyTo(imageBgrUnit);

        using var imageFloat = new UMat();
        imageBgrUnit.ConvertTo(imageFloat, MatType.CV_32FC3, 1.0);

        using var layerMat = new Mat();
        Cv2.Merge(new[] { b, g, r }, layerMat);
        using var layerUnit = new UMat();
        layerMat.CopyTo(layerUnit);

        using var layerFloat = new UMat();
        layerUnit.ConvertTo(layerFloat, MatType.CV_32FC3, 1.0);

        using var invAlpha3Unit = new UMat();
        Cv2.Subtract(Scalar.All(1.0), alpha3Unit, invAlpha3Unit);

        using var scaledLayer = new UMat();
        using var scaledImage = new UMat();
        using var alphaUMat = new UMat();
        Cv2.Multiply(layerFloat, alpha3Unit, scaledLayer);
        Cv2.Multiply(imageFloat, invAlpha3Unit, scaledImage);
        Cv2.Add(scaledLayer, scaledImage, alphaUMat);
        alphaUMat.ConvertTo(alphaUMat, MatType.CV_8UC3, 1.0);

        using var mergedMat = alphaUMat.GetMat(AccessFlag.READ);
        var merged = mergedMat.Split();

        Cv2.Merge([merged[0], merged[1], merged[2], imageAlpha], imageMat);
        imageMat.CopyTo(image);
        foreach (var mat in channels)
        {
            mat.Dispose();
        }
        foreach (var mat in imageChannels)
        {
            mat.Dispose();
        }
        foreach (var mat in merged)
        {
            mat.Dispose();
        }
    }

    public static Scalar WithAlpha(this Scalar color, double alphaValue)
        => new(color.Val0, color.Val1, color.Val2, 255.0 * alphaValue);

    public static Scalar WithFullAlpha(this Scalar color)
        => new(color.Val0, color.Val1, color.Val2, 255);
}
#endif
