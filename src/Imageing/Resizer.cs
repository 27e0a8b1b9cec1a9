using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.ComponentModel;

namespace CALVOBEX.Imageing
{
    /// <summary>
    ///   Resizes images and converts them between image formats.
    /// </summary>
    public class Resizer
    {
        #region Constants
        const string MIME_JPEG = "image/jpeg";
        const string MIME_PJPEG = "image/pjpeg";
        const string MIME_GIF = "image/gif";
        const string MIME_BMP = "image/bmp";
        const string MIME_TIFF = "image/tiff";
        /// <summary>
        /// No encoder is looked up by this value directly. FindCodecForType maps it to "image/png"
        /// before matching.
        /// </summary>
        const string MIME_PNG = "image/x-png";
        #endregion

        #region Variables
        private Bitmap BaseBitmap;
        #endregion

        #region Constructors
        public Resizer()
        {
        }

        public Resizer(Bitmap NewBaseBitmap)
        {
            // A new Bitmap is built from the passed one, so the resizer works on its own
            // BaseBitmap rather than the caller's object.
            this.BaseBitmap = new Bitmap(NewBaseBitmap);
        }
        #endregion

        #region Public Methods
        /// <summary>
        ///   Returns a Bitmap object of the resized image.
        ///   The BackgroundColor is default to Transparent if not specified.
        /// </summary>
        /// <param name="width">Width.</param>
        /// <param name="height">Height.</param>
        /// <param name="KeepAspect">Keep Aspect Ratio.</param>
        /// <param name="sMode">Smoothing Mode</param>
        /// <param name="iMode">Interpolation Mode</param>
        /// <param name="cMode">Composition Mode</param>
        /// <param name="ImgFormat">Image Format</param>
        /// <returns>Bitmap object of resized image.</returns>
        /// 
        public Bitmap GetBitmap(int width, int height,
                         bool KeepAspect,
                         System.Drawing.Drawing2D.SmoothingMode sMode,
                         System.Drawing.Drawing2D.InterpolationMode iMode,
                         System.Drawing.Drawing2D.CompositingQuality cMode,
                         System.Drawing.Imaging.ImageFormat ImgFormat,
                         int CompressionQuality,
                         bool AllowUpSize)
        {
            // Color.Empty means no background fill, so the result is exactly the scaled size.
            return GetBitmap(width, height,
                             KeepAspect,
                             sMode, iMode, cMode,
                             ImgFormat,
                             CompressionQuality,
                             Color.Empty,
                             AllowUpSize);
            }


        public Bitmap GetBitmap(int width, int height,
                        bool KeepAspect,
                        System.Drawing.Drawing2D.SmoothingMode sMode,
                        System.Drawing.Drawing2D.InterpolationMode iMode,
                        System.Drawing.Drawing2D.CompositingQuality cMode,
                        System.Drawing.Imaging.ImageFormat ImgFormat,
                        int CompressionQuality,
                        Color BackgroundColor,
                        bool AllowUpSize)
        {
            int newHeight = 0;
            int newWidth = 0;
            Bitmap retImage;
            Graphics g;
            Rectangle rectD;
            bool UpSizeAttempted = false;
            try
            {
                if (KeepAspect == true)
                {
                    // Calculate the aspect ratio
                    CalculateAspectRatio(this.BaseBitmap.Width, this.BaseBitmap.Height, width, height, ref newWidth, ref newHeight);
                }
                else
                {
                    // Use suplied parameters
                    newWidth = width;
                    newHeight = height;
                }

                // Either dimension alone being larger than the source counts as an upsize.
                if (newWidth > this.BaseBitmap.Width || newHeight > this.BaseBitmap.Height)
                {
                    // Flag image as attempted upsize
                    UpSizeAttempted = true;
                }

                // Both dimensions revert to the source size together, so the kept proportions
                // still hold.
                if (AllowUpSize == false && UpSizeAttempted == true)
                {
                    // Keep the original size only.
                    newWidth = this.BaseBitmap.Width;
                    newHeight = this.BaseBitmap.Height;
                }

                // With a background colour the canvas takes the requested size and the scaled
                // image is centred on it. For example, 400x400 scaled into 200x100 with aspect
                // kept gives 100x100, drawn at (50, 0) on a 200x100 canvas. Color.Empty leaves the
                // canvas the size of the scaled image.
                if (BackgroundColor != Color.Empty) 
                {
                    // Use the requested dimensions so the background color fills the remainder
                    retImage = new Bitmap(width, height);
                }
                else 
                {
                    // Use the calculated dimensions
                    retImage = new Bitmap(newWidth, newHeight);
                }

                // Set image resolution to 72 DPI
                retImage.SetResolution(72.0F, 72.0F);

                // Get a new bitmap object to resize to
                g = Graphics.FromImage(retImage);
                g.SmoothingMode = sMode;
                g.InterpolationMode = iMode;
                g.CompositingQuality = cMode;

                // Fill with the background color if specified
                if (BackgroundColor != Color.Empty)
                {
                    g.Clear(BackgroundColor);
                }

                // Center the resized image within the new bitmap
                rectD = new Rectangle(retImage.Width / 2 - newWidth / 2, retImage.Height / 2 - newHeight / 2, newWidth, newHeight);

                // Draw image on the new bitmap
                g.DrawImage(this.BaseBitmap, rectD, 0, 0, this.BaseBitmap.Width, this.BaseBitmap.Height, GraphicsUnit.Pixel);
                g.Dispose();
            }
            catch
            {
                // Return an empty image to show that there's an error.
                retImage = new Bitmap(100, 50);
                // Any failure in the try block ends here, including a null BaseBitmap after the
                // parameterless constructor. This 100x50 "ERROR" picture is still converted to the
                // requested format.
                Graphics gGr = Graphics.FromImage(retImage);
                gGr.Clear(Color.White);
                gGr.DrawString("ERROR", new Font("Tahoma", 14.0F, FontStyle.Bold, GraphicsUnit.Point), new SolidBrush(Color.Red), new PointF(10, 10));
                gGr.Dispose();

            }
            // Returns image object; the converted copy is a new bitmap, so this one is released.
            using (retImage)
                return ConvertImageFormat(retImage, ImgFormat, CompressionQuality);

        }

        /// <summary>
        ///    This function calculates a new width/height of an image that should be 
        ///    based on the aspect ratio from a different width and height.
        /// </summary>
        /// <param name="srcWidth">Original Image Width</param>
        /// <param name="srcHeight">Original Image Height</param>
        /// <param name="destWidth">Width wanted</param>
        /// <param name="destHeight">Height wanted</param>
        /// <param name="retWidth">New Aspect Ratio Width</param>
        /// <param name="retHeight">New Aspect Ratio Height</param>
        public static void CalculateAspectRatio(int srcWidth, int srcHeight, int destWidth, int destHeight, ref int retWidth, ref int retHeight)
        {

            // When the target is relatively wider than the source, the width is fixed and the
            // height follows, and the reverse otherwise. For example, source 400x300 into 200x200
            // gives ratios 1.0 < 1.33, so the result is 200x150. The cast truncates any fraction.
            float destRatio = (float)destWidth / (float)destHeight;
            float srcRatio = (float)srcWidth / (float)srcHeight;
            if (destRatio < srcRatio)
            {
                retHeight = (int)(((float)destWidth / (float)srcWidth) * srcHeight);
                retWidth = destWidth;
            }
            else
            {
                retWidth = (int)(((float)destHeight / (float)srcHeight) * srcWidth);
                retHeight = destHeight;
            }
        }




        public void SaveJpeg(string path, System.Drawing.Image img, int quality)
        {
            // Quality is checked before any encoder work, so out-of-range values never reach the
            // codec.
            if (quality < 0 || quality > 100)
                throw new System.ArgumentOutOfRangeException("quality must be between 0 and 100.");

            // Encoder parameter for image quality
            System.Drawing.Imaging.EncoderParameter qualityParam =
            new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)quality);
            // Jpeg image codec
            System.Drawing.Imaging.ImageCodecInfo jpegCodec = GetEncoderInfo(MIME_JPEG);
            System.Drawing.Imaging.EncoderParameters encoderParams = new System.Drawing.Imaging.EncoderParameters(1);
            encoderParams.Param[0] = qualityParam;
            img.Save(path, jpegCodec, encoderParams);
        }

        private static System.Drawing.Imaging.ImageCodecInfo GetEncoderInfo(String mimeType)
        {
            System.Drawing.Imaging.ImageCodecInfo[] encoders = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders();
            for (int j = 0; j < encoders.Length; ++j)
            {
                // The first encoder whose MIME type matches exactly is used. null is returned when
                // none matches.
                if (encoders[j].MimeType == mimeType)
                    return encoders[j];
            }
            return null;
        }

        public string About()
        {
            return "Copyright 2006, Sample Software. Written by Jordan Sample - Freeware!";
        }

        public static Bitmap ConvertImageFormat(Bitmap bmp, ImageFormat ImgFormat, int CompressionQuality)
        {
            // Fill a memory stream with the image source
            Stream stream = new MemoryStream();
            // Unsupported formats throw from MimeTypeFromImageFormat before the codec lookup.
            // Supported formats with no installed encoder throw below.
            ImageCodecInfo info = FindCodecForType(MimeTypeFromImageFormat(ImgFormat));
            if (info == null)
            {
                throw new ArgumentException("The requested format "
                   + MimeTypeFromImageFormat(ImgFormat) + " does not have an "
                   + "available codec installed", "destFormat");
            }

            // The same quality value is handed to every format's encoder, not just JPEG.
            EncoderParameters encoderParams = new EncoderParameters(1);
            EncoderParameter encoderParam =
                    new EncoderParameter(Encoder.Quality, (long)CompressionQuality);
            encoderParams.Param[0] = encoderParam;
            bmp.Save(stream, info, encoderParams);
            // The image is read back from the start of what was just written.
            stream.Position = 0;

            // The stream is kept open because a Bitmap read from a stream needs that stream for
            // its whole lifetime.
            return new Bitmap(stream);
        }


        #endregion

        #region Private Methods
        private static ImageCodecInfo FindCodecForType(string mimeType)
        {
            ImageCodecInfo[] encoders;
            encoders = ImageCodecInfo.GetImageEncoders();

            for (int j = 0; j < encoders.GetLength(0); ++j)
            {
                // Only the PNG value is lowercased and remapped. Every other MIME type must match
                // the encoder's MimeType exactly, including case.
                if (mimeType.ToLower() == MIME_PNG)
                {
                    if (encoders[j].MimeType == "image/png") return encoders[j];
                }
                else
                {
                    if (encoders[j].MimeType == mimeType) return encoders[j];
                }
            }
            return null;

        }

        public static string MimeTypeFromImageFormat(System.Drawing.Imaging.ImageFormat format)
        {

            // Only these five formats are mapped. Any other format throws.
            if (format.Equals(ImageFormat.Jpeg))
                return MIME_JPEG;
            if (format.Equals(ImageFormat.Gif))
                return MIME_GIF;
            if (format.Equals(ImageFormat.Bmp))
                return MIME_BMP;
            if (format.Equals(ImageFormat.Tiff))
                return MIME_TIFF;
            if (format.Equals(ImageFormat.Png))
                return MIME_PNG;
            throw new ArgumentException("Unsupported  image format '"
                + format + "'", "format");
        }

        public static System.Drawing.Image ByteArrayToImage(byte[] imgBytes)
        {
            return CALVOBEX.Imageing.Resizer.ByteArrayToBitmap(imgBytes);

        }
        public static Bitmap ByteArrayToBitmap(byte[] bmpBytes)
        {
            System.IO.MemoryStream ms;
            Bitmap bmp = null;
            try
            {
                // The stream is read-only and stays open for the returned Bitmap's lifetime. Null
                // or unreadable bytes throw inside the try and yield the error image instead.
                ms = new System.IO.MemoryStream(bmpBytes, false);
                bmp = new Bitmap(ms);
            }
            catch (Exception ex)
            {
                // an error happened, create an error image
                bmp = new Bitmap(60, 60);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    StringFormat sf = new StringFormat(StringFormat.GenericTypographic);
                    sf.Alignment = StringAlignment.Center;
                    sf.LineAlignment = StringAlignment.Center;
                    g.Clear(Color.White);
                    // One pixel is subtracted so the right and bottom edges of the border fall
                    // inside the bitmap.
                    g.DrawRectangle(Pens.Red, new Rectangle(0, 0, bmp.Width - 1, bmp.Height - 1));
                    g.DrawString(".net error:\n" + ex.Message, new Font("Arial", 8), Brushes.Black, new Rectangle(0, 0, bmp.Width, bmp.Height), sf);
                }
            }
            return bmp;
        }

        public static byte[] BitmapToByteArray(System.Drawing.Image img)
        {
            // This cast throws for Image instances that are not Bitmaps.
            return BitmapToByteArray((Bitmap)img);
        }
        public static byte[] BitmapToByteArray(Bitmap bmp)
        {
            // Serialisation uses the type converter registered for the bitmap's type.
            return (byte[])TypeDescriptor.GetConverter(bmp).ConvertTo(bmp, typeof(byte[]));
        }

        #endregion
    }


}
