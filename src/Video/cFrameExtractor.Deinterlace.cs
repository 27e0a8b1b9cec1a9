using EmguFFmpeg;
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace CALVOBEX.Video
{
    public partial class cFrameExtractor
    {
        /// <summary>
        /// The frame at the position with its two fields combined: each line is blended with the
        /// line below it, so the line-to-line combing of interlaced video is gone.
        /// </summary>
        unsafe Bitmap extractReaderFrameDeinterlaced(MediaReader reader, TimeSpan position)
        {
            Bitmap bmp = extractReaderFrame(reader, position);
            if (bmp == null) return null;

            Rectangle rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
            BitmapData data = bmp.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            for (int y = 0; y < rect.Height - 1; y++)
            {
                byte* line = (byte*)data.Scan0 + y * data.Stride;
                byte* next = line + data.Stride;
                for (int x = 0; x < rect.Width * 3; x++)
                {
                    line[x] = (byte)((line[x] + next[x] + 1) / 2);
                }
            }
            bmp.UnlockBits(data);
            return bmp;
        }
    }
}
