using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Resources;

namespace CALVOBEX.Imageing
{
    #region Class: ImageExporter

    /// <summary>
    /// This class provides static helper methods for building file dialog
    /// filters, mapping between file extensions and image formats, and
    /// saving images to files or streams.
    /// </summary>
    public static class ImageExporter
    {
        /// <summary>
        /// Return the file filter to use for a calling OpenDialog component.
        /// The filter will include the extensions listed in the provided string. If
        ///  the includeAllFiles parameter, the filter will include as a Filter choice
        /// the indicated "Supported Files" text you supply and one for All Files.
        /// </summary>
        /// <param name="extensionList">
        /// List of allowed extensions. Should be in the format
        /// of the desired extensions, separated by ;, e.g., "*.bmp;*.jpg"
        /// </param>
        /// <param name="includeAllFiles">
        /// If true, include "Compatible Files" option in filter, and extensions in "All Files"
        /// </param>
        /// <param name="supportedFilesText">
        /// Text to indicate which extensions are supported. requires includeAllFiles set to true.
        /// </param>
        /// <param name="allFilesText">
        /// Text to indicate that ALL files are supported. When a user selects this option, it
        /// should not check to see if the extension is supported. An extension will be
        /// assigned automatically to the file name returned.
        /// </param>
        /// <param name="filterIndex">
        /// Index of the selected extension in the OpenFileDialog.Filter.
        /// If -1, no extension was found and all files is selected.
        /// The first filter is 1 by default (compatible files) so that All File will be 2.
        /// </param>
        /// <param name="FilterType">
        /// The first filter (index = 1 in the FilterIndex
        /// </param>
        /// <param name="FilterTypeExtension"></param>
        /// <returns>
        /// String to be assigned to the OpenFileDialog.Filter property.
        /// </returns>
        /// <example>
        /// OpenFileDialog1.Filter = GetDialogFilterFromExtensionList("*.bmp;*.jpg;*.png;*.gif",
        ///     true, "Supported Images", "All Files", out int filterIndex,
        ///     FilterTypes.AllFiles, ".png");
        /// OpenFileDialog1.FilterIndex = filterIndex;
        /// </example>
        public static string GetDialogFilterFromExtensionList(string extensionList,
            bool includeAllFiles,
            string supportedFilesText, string allFilesText,
            out int filterIndex,
            FilterTypes FilterType = FilterTypes.SupportedFiles,
            string FilterTypeExtension = "")
        {
            // Empty entries are dropped, so "*.bmp;;*.jpg" yields two per-extension filters. The
            // supported-files entry keeps the list exactly as given.
            string[] extensions = extensionList.Split(new char[] { ';' },
                StringSplitOptions.RemoveEmptyEntries);
            string s = "";
            int index = 1;
            int i = 1;

            // The supported-files pair always comes first, which is why filter index 1 means all
            // supported extensions.
            s = supportedFilesText + "|" + extensionList + "|";
            foreach (string extension in extensions)
            {
                // The separator goes only between entries, so no trailing "|" is left before the
                // optional All Files pair. For example, "*.bmp" becomes "bmp file|*.bmp".
                s += extension.Replace(".", "").Replace("*", "") + " file|" +
                    extension + ((i < extensions.Length) ? "|" : "");
                i++;
                if (FilterType == FilterTypes.Extension &&
                    extension.Replace("*", "").Replace(".", "").ToLower() ==
                        FilterTypeExtension.Replace("*", "").Replace(".", "").ToLower())
                {
                    // i has already been incremented, so the k-th extension gets index k+1, after
                    // the supported-files entry. With "*.bmp;*.jpg" and ".jpg" the index is 3. A
                    // later duplicate overrides an earlier match, and with no match the index
                    // stays 1.
                    index = i;
                }
            }
            if (includeAllFiles)
            {
                s += "|" + allFilesText + "|*.*";
            }

            if (FilterType == FilterTypes.SupportedFiles)
            {
                // SupportedFiles always selects the first entry, whatever matched in the loop.
                index = 1;
            }
            else if (FilterType == FilterTypes.AllFiles)
            {
                // After the loop i is extensions.Length + 1, so this points just past the last
                // extension, at the All Files entry. With two extensions it is 4.
                index = i + 1;
            }

            filterIndex = index;
            return s;
        }

        /// <summary>
        /// Types of filter choices that the user might make
        /// </summary>
        public enum FilterTypes
        {
            Extension = 0,
            SupportedFiles,
            AllFiles
        }

        /// <summary>
        /// Given an image format, return the usual file extension for it.
        /// If no file type, return .bmp
        /// </summary>
        /// <param name="imageFormat"></param>
        /// <returns></returns>
        public static string GetExtensionFromImageFormat(ImageFormat imageFormat)
        {
            if (ImageFormat.Bmp.Equals(imageFormat)) { return ".bmp"; }
            if (ImageFormat.Emf.Equals(imageFormat)) { return ".emf"; }
            if (ImageFormat.Exif.Equals(imageFormat)) { return ".exif"; }
            if (ImageFormat.Gif.Equals(imageFormat)) { return ".gif"; }
            if (ImageFormat.Icon.Equals(imageFormat)) { return ".ico"; }
            if (ImageFormat.Jpeg.Equals(imageFormat)) { return ".jpg"; }
            // MemoryBmp has no file format of its own, so it shares the bitmap extension.
            if (ImageFormat.MemoryBmp.Equals(imageFormat)) { return ".bmp"; }
            if (ImageFormat.Png.Equals(imageFormat)) { return ".png"; }
            if (ImageFormat.Tiff.Equals(imageFormat)) { return ".tif"; }
            if (ImageFormat.Wmf.Equals(imageFormat)) { return ".wmf"; }
            // Formats not listed above, and null, fall through to ".bmp".
            return ".bmp";
        }

        /// <summary>
        /// Given an extension, return which ImageFormat causes it.
        /// </summary>
        /// <param name="extension"></param>
        /// <returns></returns>
        public static ImageFormat GetImageFormatFromExtension(string extension)
        {
            // Only dots are removed, so "*.png" becomes "*png" and falls through to Bmp; pass
            // "png" or ".png". A null extension throws.
            switch (extension.Replace(".", "").ToLower())
            {
                case "png":
                    return ImageFormat.Png;
                case "jpg":
                    return ImageFormat.Jpeg;
                case "jpeg":
                    return ImageFormat.Jpeg;
                case "jpe":
                    return ImageFormat.Jpeg;
                case "gif":
                    return ImageFormat.Gif;
                case "ico":
                    return ImageFormat.Icon;
                case "tif":
                    return ImageFormat.Tiff;
                case "tiff":
                    return ImageFormat.Tiff;
                case "emf":
                    return ImageFormat.Emf;
                case "wmf":
                    return ImageFormat.Wmf;
                case "bmp":
                // Unknown or empty extensions map to Bmp, in line with the ".bmp" fallback of
                // GetExtensionFromImageFormat.
                default:
                    return ImageFormat.Bmp;
            }
        }



        /// <summary>
        /// Given an image format, return whether it supports compression.
        /// Currently, only Jpeg does this.
        /// </summary>
        /// <param name="imageFormat"></param>
        /// <returns></returns>
        public static bool SupportsCompression(ImageFormat imageFormat)
        {
            if (ImageFormat.Jpeg.Equals(imageFormat)) { return true; }
            return false;
        }

        /// <summary>
        /// Given a file extension, return whether it supports compression.
        /// Currently, only Jpeg does this. This will cause a new ImageFormat
        /// object to be created so use this sparingly.
        /// </summary>
        /// <param name="extension"></param>
        /// <returns></returns>
        public static bool SupportsCompression(string extension)
        {
            ImageFormat imgformat = GetImageFormatFromExtension(extension);
            return SupportsCompression(imgformat);
        }

        /// <summary>
        /// Save the Image, or Bitmap, to the specified file using the given image format
        /// </summary>
        /// <param name="image"></param>
        /// <param name="file"></param>
        /// <param name="imgformat"></param>
        /// <param name="Quality"></param>
        /// <param name="err"></param>
        /// <returns></returns>
        public static bool SaveImage(Image image, string file, ImageFormat imgformat,
            int Quality, ref string err)
        {
            // A non-Bitmap Image such as a Metafile fails this cast with InvalidCastException.
            // That is thrown to the caller, not reported through err.
            return (SaveImage((Bitmap)image, file, imgformat, Quality, ref err));
        }

        /// <summary>
        /// Save the Image, or Bitmap, to the specified file using the given image format
        /// </summary>
        /// <param name="bitmap"></param>
        /// <param name="file"></param>
        /// <param name="imgformat"></param>
        /// <param name="Quality"></param>
        /// <param name="err"></param>
        /// <returns></returns>
        public static bool SaveImage(Bitmap bitmap, string file, ImageFormat imgformat,
            int Quality, ref string err)
        {
            try
            {
                // Only JPEG goes through the encoder path; for every other format Quality is
                // ignored.
                if (SupportsCompression(imgformat))
                {
                    // Need to take advantage of the EncoderParameters object.
                    EncoderParameter qualityParameter =
                        new EncoderParameter(Encoder.Quality, (long)Quality);

                    // Need to do some work to actually get the codec and its mime type.
                    // The Graphics object should be able to do this more elegantly,
                    // but am having difficulty.
                    string mimeType = GetImageTypeMimeType(imgformat);
                    ImageCodecInfo codec = getEncoderInfo(mimeType);
                    // The registry may report "image/jpg" or "image/jpeg" while the installed
                    // encoder uses the other spelling. The other spelling is tried once before
                    // giving up.
                    if (codec == null && ImageFormat.Jpeg.Equals(imgformat))
                    {
                        if (mimeType.Equals("image/jpg",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            mimeType = "image/jpeg";
                            codec = getEncoderInfo(mimeType);
                        }
                        else if (mimeType.Equals("image/jpeg",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            mimeType = "image/jpg";
                            codec = getEncoderInfo(mimeType);
                        }
                    }
                    // err is written only on failure; on success the caller's value is left
                    // untouched.
                    if (codec == null)
                    {
                        err = "No codec found for " + mimeType;
                        return false;
                    }



                    // With the parameter object initially defined, add it
                    // to another parameter object in parallel. So, create an
                    // object of that type to hold it; there is only one parameter in it.
                    EncoderParameters eps = new EncoderParameters(1);
                    eps.Param[0] = qualityParameter;

                    // Quality goes to the JPEG encoder, which expects 0 to 100.
                    bitmap.Save(file, codec, eps);
                    return true;
                }
                bitmap.Save(file, imgformat);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from encoder setup or the save, including file I/O errors, becomes
                // false with its message in err.
                err = ex.Message;
                return false;
            }
        }


        /// <summary>
        /// Save the Image, or Bitmap, to a new memory stream using the given image format
        /// </summary>
        /// <param name="image"></param>
        /// <param name="stream"></param>
        /// <param name="imgformat"></param>
        /// <param name="Quality"></param>
        /// <param name="err"></param>
        /// <returns></returns>
        public static bool SaveImage(Image image, out Stream stream, ImageFormat imgformat,
            int Quality, ref string err)
        {
            // The same cast rule as the file overload applies: a non-Bitmap image throws here,
            // outside the error handling.
            return (SaveImage((Bitmap)image, out stream, imgformat, Quality, ref err));
        }

        /// <summary>
        /// Save the Image, or Bitmap, to a new memory stream using the given image format
        /// </summary>
        /// <param name="bitmap"></param>
        /// <param name="stream"></param>
        /// <param name="imgformat"></param>
        /// <param name="Quality"></param>
        /// <param name="err"></param>
        /// <returns></returns>
        public static bool SaveImage(Bitmap bitmap, out Stream stream, ImageFormat imgformat,
            int Quality, ref string err)
        {
            // An out parameter must be assigned on every path, so stream stays null on the
            // no-codec return.
            stream = null;
            try
            {
                if (SupportsCompression(imgformat))
                {
                    // Need to take advantage of the EncoderParameters object.
                    EncoderParameter qualityParameter =
                        new EncoderParameter(Encoder.Quality, (long)Quality);

                    // Need to do some work to actually get the codec and its mime type.
                    // The Graphics object should be able to do this more elegantly,
                    // but am having difficulty.
                    string mimeType = GetImageTypeMimeType(imgformat);
                    ImageCodecInfo codec = getEncoderInfo(mimeType);
                    if (codec == null && ImageFormat.Jpeg.Equals(imgformat))
                    {
                        if (mimeType.Equals("image/jpg",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            mimeType = "image/jpeg";
                            codec = getEncoderInfo(mimeType);
                        }
                        else if (mimeType.Equals("image/jpeg",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            mimeType = "image/jpg";
                            codec = getEncoderInfo(mimeType);
                        }
                    }

                    if (codec == null)
                    {
                        err = "No codec found for " + mimeType;
                        // The installed encoders and their MIME types are appended to err, so a
                        // registry MIME type that matches none of them can be spotted.
                        ImageCodecInfo[] encoders = ImageCodecInfo.GetImageEncoders();
                        err += "\nCodecs found:\n";
                        foreach (ImageCodecInfo encoder in encoders)
                        {
                            err += encoder.CodecName +
                                " [" + encoder.MimeType + "]\n";
                        }
                        return false;
                    }


                    // With the parameter object initially defined, add it
                    // to another parameter object in parallel. So, create an
                    // object of that type to hold it; there is only one parameter in it.
                    EncoderParameters eps = new EncoderParameters(1);
                    eps.Param[0] = qualityParameter;

                    // The caller owns the returned MemoryStream and must dispose it. After Save it
                    // is positioned at its end, so rewind it before reading.
                    stream = new MemoryStream();
                    bitmap.Save(stream, codec, eps);
                    return true;
                }
                // The same ownership and position rule applies as on the JPEG path.
                stream = new MemoryStream();
                bitmap.Save(stream, imgformat);
                return true;
            }
            catch (Exception ex)
            {
                err = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Return the mime type to use for an image format.
        /// From http://www.syncfusion.com/faq/windowsforms/faq_c41c.aspx#q831q
        /// </summary>
        /// <param name="format"></param>
        /// <returns></returns>
        public static string GetImageTypeMimeType(ImageFormat format)
        {
            if (ImageFormat.Emf.Equals(format))
            {
                return GetMimeFromRegistry("emf", "image/emf");
            }
            if (ImageFormat.Gif.Equals(format))
            {
                return GetMimeFromRegistry("gif", "image/gif");
            }
            if (ImageFormat.Icon.Equals(format))
            {
                return GetMimeFromRegistry("ico", "image/ico");
            }
            if (ImageFormat.Jpeg.Equals(format))
            {
                // GetMimeFromRegistry already falls back to "image/jpg" here. The "jpeg" lookup
                // below runs only when the registry holds a blank Content Type for .jpg.
                string mime = GetMimeFromRegistry("jpg");
                if (string.IsNullOrWhiteSpace(mime))
                {
                    mime = GetMimeFromRegistry("jpeg", "image/jpg");
                }
                return mime;
            }
            if (ImageFormat.Png.Equals(format))
            {
                return GetMimeFromRegistry("png", "image/png");
            }
            if (ImageFormat.Tiff.Equals(format))
            {
                return GetMimeFromRegistry("tif", "image/tif");
            }
            if (ImageFormat.Wmf.Equals(format))
            {
                return GetMimeFromRegistry("wmf", "image/wmf");
            }

            // Default to bitmap
            return GetMimeFromRegistry("bmp", "image/bmp");
        }

        /// <summary>
        /// Get a mime type from the windows registry for the given extension.
        /// If not found, return "image/" followed by the extension.
        /// From http://stackoverflow.com/questions/1029740/get-mime-type-from-filename-extension
        /// </summary>
        /// <param name="extension"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static string GetMimeFromRegistry(string extension, string defaultValue = null)
        {
            Microsoft.Win32.RegistryKey regkey = null;
            // This stays empty if extension is null, because Replace throws before result is set
            // and the catch returns it.
            String result = "";
            String ext = "";
            try
            {
                ext = extension.Replace(".", "");
                // This is set before the registry is touched. A missing key, a missing "Content
                // Type" value or a registry error all yield "image/" plus the extension, e.g.
                // "image/png".
                result = "image/" + ext;
                // This looks up HKEY_CLASSES_ROOT\.ext, e.g. ".png" for both "png" and ".png".
                regkey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("." + ext);
                if (regkey != null)
                {
                    return regkey.GetValue("Content Type", result).ToString();
                }
                return result;
            }
            catch
            {
                return result;
            }
            finally
            {
                // The key is closed on every path, including the early returns inside try.
                if (regkey != null)
                {
                    regkey.Close();
                }
            }
        }

        /// <summary>
        /// Get the actual encoder info for use by the graphics object.
        /// From http://stackoverflow.com/questions/5899126/c-sharp-encoder-for-tiff
        /// From http://www.codecapps.com/forums/c-sharp/33-c-image-quality
        /// </summary>
        /// <param name="mimeType"></param>
        /// <returns></returns>
        private static ImageCodecInfo getEncoderInfo(string mimeType)
        {
            // Get image codecs for all image formats
            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageEncoders();

            // Find the correct image codec
                for (int i = 0; i < codecs.Length; i++)
                {
                    // Possibly an error, mime type that I was given for PNG is wrong, but this works
                    if (mimeType.ToLower() == "image/x-png")
                    {
                        // A registry that reports "image/x-png" for .png would otherwise find no
                        // encoder, since GDI+ registers its PNG encoder as "image/png".
                        if (codecs[i].MimeType.Equals("image/png",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            return codecs[i];
                        }
                    }
                    else
                    {
                        // Matching ignores case, and the first encoder with that MIME type wins.
                        if (codecs[i].MimeType.Equals(mimeType,
                            StringComparison.OrdinalIgnoreCase))
                        {
                            return codecs[i];
                        }
                    }
                }
            // Null means no installed encoder matched. The save methods treat that as a failure.
            return null;
        }
    }

    #endregion Class: ImageExporter

}
