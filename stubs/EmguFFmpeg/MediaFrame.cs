// Replacement for the EmguFFmpeg library (see MediaReader.cs): a packet holds the frame that
// ffmpeg decoded as a BMP, and the video frame turns it into a 24 bpp Bitmap.
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace EmguFFmpeg
{
    public class MediaPacket
    {
        internal MediaPacket(int streamIndex, byte[] data)
        {
            StreamIndex = streamIndex;
            Data = data;
        }

        internal int StreamIndex { get; }
        internal byte[] Data { get; }
    }

    public class MediaFrame
    {
        public bool IsVideoFrame => this is VideoFrame;
    }

    public class VideoFrame : MediaFrame
    {
        private readonly byte[] bmp;

        internal VideoFrame(byte[] bmp) { this.bmp = bmp; }

        public Bitmap ToBitmap()
        {
            using (var stream = new MemoryStream(bmp))
            using (var decoded = new Bitmap(stream))
                return decoded.Clone(new Rectangle(0, 0, decoded.Width, decoded.Height), PixelFormat.Format24bppRgb);
        }
    }
}
