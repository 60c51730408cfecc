using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace Syderio.Modules.Diary.Services;

public static class PhotoCompressor
{
    private static ImageCodecInfo GetJpegCodec()
        => ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);

    private static readonly ImageCodecInfo JpegCodec = GetJpegCodec();

    /// <summary>
    /// Resizes the image so its longest edge is at most maxPx, then encodes as JPEG,
    /// reducing quality in 5-point steps until the result is at or under maxBytes.
    /// </summary>
    public static byte[] Compress(string sourcePath, int maxPx, int startQuality, int maxBytes)
        => CompressFromBytes(File.ReadAllBytes(sourcePath), maxPx, startQuality, maxBytes);

    /// <summary>
    /// In-memory equivalent of <see cref="Compress(string,int,int,int)"/> —
    /// operates on already-loaded source bytes so stored photos can be
    /// rescaled without a temp file round-trip.
    /// </summary>
    public static byte[] CompressFromBytes(byte[] source, int maxPx, int startQuality, int maxBytes)
    {
        using var stream = new MemoryStream(source);
        using var original = Image.FromStream(stream);

        int origW = original.Width, origH = original.Height;
        int newW, newH;
        // Smaller images are never enlarged; only the longer edge is capped.
        if (origW <= maxPx && origH <= maxPx)
        {
            newW = origW; newH = origH;
        }
        else if (origW >= origH)
        {
            newW = maxPx;
            // Keeps aspect ratio: 4000×3000 with maxPx 1600 gives 1600×1200.
            newH = (int)Math.Round((double)origH * maxPx / origW);
        }
        else
        {
            newH = maxPx;
            newW = (int)Math.Round((double)origW * maxPx / origH);
        }

        // Guards a very thin image rounding one edge to 0, which Bitmap would reject.
        if (newW < 1) newW = 1;
        if (newH < 1) newH = 1;

        // 24-bit RGB drops any alpha channel, which JPEG cannot store anyway.
        using var resized = new Bitmap(newW, newH, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(resized))
        {
            g.InterpolationMode  = InterpolationMode.HighQualityBicubic;
            g.SmoothingMode      = SmoothingMode.AntiAlias;
            g.PixelOffsetMode    = PixelOffsetMode.HighQuality;
            g.CompositingQuality = CompositingQuality.HighQuality;
            g.DrawImage(original, 0, 0, newW, newH);
        }

        int q = startQuality;
        byte[] result;
        while (true)
        {
            result = EncodeAsJpeg(resized, q);
            // Quality stops at 20, so the result can still exceed maxBytes; a startQuality already
            // at or below 20 is encoded once only.
            if (result.Length <= maxBytes || q <= 20) break;
            q -= 5;
        }

        return result;
    }

    private static byte[] EncodeAsJpeg(Image image, int quality)
    {
        var encoderParams = new EncoderParameters(1);
        encoderParams.Param[0] = new EncoderParameter(Encoder.Quality, (long)quality);

        using var output = new MemoryStream();
        image.Save(output, JpegCodec, encoderParams);
        return output.ToArray();
    }
}
