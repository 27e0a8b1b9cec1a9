/*
 * Decides whether a bitmap frame is blank by packing each pixel's blue, green and red bytes into
 * one integer and comparing the standard deviation of those integers with a threshold. Both
 * IsBlank overloads call GetStdDev. GetStdDev locks the bitmap read-only and walks it row by row,
 * using the stride and a per-pixel byte step from GetBitsPerPixel. It unlocks the bitmap once the
 * result is computed. GetStdDevOriginal makes the same walk but builds each pixel value through
 * Color.ToArgb.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using CALVOBEX.Imageing;

namespace CALVOBEX.Video;

public static class cBlankDetectionExtension
{
    /// <summary>
    /// The enum value itself is the threshold. None returns stdDev 0 and never reports a blank
    /// frame.
    /// </summary>
    public static bool IsBlank(this Bitmap bitmap, out double stdDev, eBlankFrameDetectionModes blankDetectionThreshold)
    {
        // Returns before any pixel is read, so no bits are locked.
        if (blankDetectionThreshold == eBlankFrameDetectionModes.None)
        {
            stdDev = 0;
            return false;
        }
        stdDev = bitmap.GetStdDev();
        // The comparison is strict, so a frame whose deviation equals the threshold is not blank.
        return (stdDev < (int)blankDetectionThreshold);
    }
    /// <summary>
    /// Takes a plain integer tolerance, 1500000 by default, instead of an enum mode, and has no
    /// mode that disables the check.
    /// </summary>
    public static bool IsBlank(this Bitmap bitmap, out double stdDev, int tolerance = 1500000)
    {
        
        stdDev = bitmap.GetStdDev();
        return (stdDev < tolerance);
    }
    public static unsafe double GetStdDev(this Bitmap bitmap)
    {
        double mean = 0;
        double stdDev = 0;
        int count = 0;
        Rectangle rect = new(0, 0, bitmap.Width, bitmap.Height);
        BitmapData bmData = bitmap.LockBits(rect, ImageLockMode.ReadOnly, bitmap.PixelFormat);
        int stride = bmData.Stride;
        IntPtr Scan0 = bmData.Scan0;
        // The loop below reads p[0], p[1] and p[2] as blue, green and red, which matches the byte
        // order of 24- and 32-bit formats.
        byte bitsPerPixel = (byte)(bitmap.GetBitsPerPixel() / 8);
        byte* p = (byte*)(void*)Scan0;
        
        // Skips the padding at the end of each row: with width 10 at 3 bytes per pixel, 30 bytes
        // are read, and a stride of 32 leaves an nOffset of 2.
        int nOffset = stride - rect.Width * bitsPerPixel;
        for (int y = 0; y < rect.Height; ++y)
        {
            for (int x = 0; x < rect.Width; ++x)
            {
                ++count;
                byte blue = p[0]; // B : BLUE
                byte green = p[1]; // G : GREEN
                byte red = p[2]; // R : RED
                // Red lands in the high bits, so red 1 alone gives 65536 while blue 1 alone gives
                // 1; values range from 0 to 16777215, and red changes dominate the deviation.
                int val = blue + (green << 8) + (red << 16);
                // The mean and the summed squared deviations are updated together (Welford), so
                // stdDev ends as the squared deviations from the final mean.
                double delta = val - mean;
                mean += delta / count;
                stdDev += delta * (val - mean);
                p += bitsPerPixel;
            }
            p += nOffset;
        }

        // Divides by count, not count minus one, giving the population deviation: values 0 then 2
        // end with mean 1 and a sum of 2, so sqrt(2/2) = 1. A zero-sized bitmap gives 0/0 = NaN,
        // and NaN compared with any threshold is false, so IsBlank reports not blank.
        double dStd = Math.Sqrt(stdDev / count);

        bitmap.UnlockBits(bmData);
        return dStd;
    }

    
    /// <summary>
    /// With alpha 0, ToArgb yields the same red&lt;&lt;16 | green&lt;&lt;8 | blue value as
    /// GetStdDev. The square root is recomputed for every pixel, and only the last one is kept. An
    /// empty bitmap returns 0 here, because the loop never runs.
    /// </summary>
    public static unsafe double GetStdDevOriginal(this Bitmap bitmap)
    {
        double mean = 0;
        double totVariance = 0;
        int count = 0;
        double stdDev = 0;
        BitmapData bmData = bitmap.LockBits(new
            Rectangle(0, 0, bitmap.Width, bitmap.Height)
            ,
            ImageLockMode.ReadOnly, bitmap.PixelFormat);
        int stride = bmData.Stride;
        IntPtr Scan0 = bmData.Scan0;
        byte bitsPerPixel = (byte)(bitmap.GetBitsPerPixel() / 8);
        byte* p = (byte*)(void*)Scan0;

        int nOffset = stride - bitmap.Width * bitsPerPixel;
        for (int y = 0; y < bitmap.Height; ++y)
        {
            for (int x = 0; x < bitmap.Width; ++x)
            {
                ++count;
                byte B = p[0]; // B
                byte G = p[1]; // G
                byte R = p[2]; // R
                byte A = 0;

                int col = Color.FromArgb(A, R, G, B).ToArgb();

                double delta = col - mean;
                mean += delta / count;
                totVariance += delta * (col - mean);

                stdDev = Math.Sqrt(totVariance / count);
                p += bitsPerPixel;


            }
            p += nOffset;
        }

        bitmap.UnlockBits(bmData);
        return stdDev;
    }
    /// <summary>
    /// Maps a pixel format to its bit depth. Any format not listed, including the default case,
    /// returns 1. GetStdDev divides this by 8, so 1-, 4- and 8-bit formats yield 0, 0 and 1 bytes
    /// per pixel.
    /// </summary>
    public static byte GetBitsPerPixel(this Bitmap bitmap)
    {
        byte RetVal = 1;
        switch (bitmap.PixelFormat)
        {
            case PixelFormat.Format1bppIndexed:
                RetVal = 1;
                break;

            case PixelFormat.Format4bppIndexed:
                RetVal = 4;
                break;

            case PixelFormat.Format8bppIndexed:
                RetVal = 8;
                break;

            case PixelFormat.Format16bppRgb555:
            case PixelFormat.Format16bppRgb565:
            case PixelFormat.Format16bppArgb1555:
            case PixelFormat.Format16bppGrayScale:
                RetVal = 16;
                break;

            case PixelFormat.Format24bppRgb:
                RetVal = 24;
                break;

            case PixelFormat.Format32bppRgb:
            case PixelFormat.Format32bppPArgb:
            case PixelFormat.Canonical:
            case PixelFormat.Format32bppArgb:
                RetVal = 32;
                break;

            case PixelFormat.Format48bppRgb:
                RetVal = 48;
                break;

            case PixelFormat.Format64bppPArgb:
            case PixelFormat.Format64bppArgb:
                RetVal = 64;
                break;
        }

        return RetVal;
    }
}
