using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace CALVOBEX.Imageing
{
    public static class BitmapFunctions
	{
		public static Bitmap BitmapFromByteArray(byte[] bytes)
		{
			try
			{
				return (Bitmap)TypeDescriptor.GetConverter(typeof(Bitmap)).ConvertFrom(bytes);
			}
			catch 
			{
				// Any conversion failure returns null instead of throwing.
				return null;
			}
	
		}

		public static byte[] BitmapToByteArray(Bitmap bmp)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				bmp.Save(ms, bmp.RawFormat);
				return ms.ToArray();
			}

		}

		public static bool IsBlank(string filename, double Treshold)
		{
			using (Bitmap bitmap = new Bitmap(filename))
			{
				double sd = GetStdDev(bitmap);
				return sd < Treshold;
			}
		}
		public static bool IsBlank(Bitmap bitmap, eBlankFrameDetectionModes Treshold)
		{
			// The enum value itself is the threshold, so None (0) never reports a frame as blank.
			return GetStdDev(bitmap) < (int)Treshold;
		}

		public static unsafe double GetStdDev(Bitmap bitmap)
		{
			// A null bitmap or any failure gives 0, which IsBlank treats as blank for any positive
			// threshold.
			if (bitmap == null) { return 0; }
			double sum = 0;
			double average = 0;
			int count = 0;
			try
			{
				Rectangle rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
				// Locked as 24 bpp whatever the bitmap's own format, so each pixel is three bytes.
				BitmapData bitmapData = bitmap.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);

				var stride = bitmapData.Stride;

				for (int y = 0; y < rect.Height; y++)
				{
					// Each row starts a stride after the last, past the padding of the row before.
					byte* scan0 = (byte*)bitmapData.Scan0.ToPointer() + y * stride;
					for (int x = 0; x < rect.Width; x++)
					{
						count++;

						byte b = *(scan0++);
						byte g = *(scan0++);
						byte r = *(scan0++);
						// Packs the three channel bytes into one 24-bit value with red highest, so
						// a pixel ranges from 0 to 16,777,215; pure white gives 16,777,215.
						int pixel = b + (g << 8) + (r << 16);

						// The mean and the summed squared deviations are updated together
						// (Welford), so sum ends as the squared deviations from the final mean.
						double delta = pixel - average;
						average += delta / count;
						sum += delta * (pixel - average);
					}
				}

				var retVal = Math.Sqrt(sum / count);
				bitmap.UnlockBits(bitmapData);
				return retVal;
			}
			catch
			{
				return 0;
			}
		}
	}
	
	public static class BitmapExtensions
	{
		public static byte[] ToByteArray(this Bitmap bitmap)
		{
			return BitmapFunctions.BitmapToByteArray(bitmap);
		}

		public static Bitmap ToImageFormat(this Bitmap bitmap, ImageFormat format, int quality = 100)
		{
			if (bitmap == null) { return null; }
			return Resizer.ConvertImageFormat(bitmap, format, quality);
		}
	}

	/// <summary>
	/// Deviation thresholds on the packed-pixel scale; a higher value lets more variation still
	/// count as blank.
	/// </summary>
	public enum eBlankFrameDetectionModes
	{
		None = 0,
		Blanks = 500000,
		PartialBlanks = 1000000,
		AdvancedBlanks = 2000000,
	}
}
