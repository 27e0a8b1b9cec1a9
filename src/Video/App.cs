/*
 * Holds settings for laying out a grid of frames on an image sheet: the output image format, which
 * file-info fields to print, text styling, and the full sheet and frame layout. Each settings
 * class fills in working defaults in its parameterless constructor. cThumbnailLayout builds the
 * others: it owns several cThumbnailFont instances and a cThumbnailFileInfoFields, and
 * cThumbnailOutputFileOptions wraps a cOutputFormat. A separate static helper checks a license key
 * against an MD5 of the normalized email. It also stores the email and key under a per-user
 * registry key and reads them back to report whether the stored pair validates.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Xml;
using System.Xml.Serialization;
using FFmpeg.AutoGen;
using Microsoft.Win32;

namespace CALVOBEX.Video {
/// <summary>
/// Pairs an image encoder format with a compression index and a file extension; the parameterless
/// constructor gives JPEG at 100 with an empty extension.
/// </summary>
public class cOutputFormat {
    public cOutputFormat() {
        Extension = string.Empty;
        CompressionIndex = 100;
        OutputFormat = ImageFormat.Jpeg;
    }
    public cOutputFormat(ImageFormat outputformat, int compressindex, string extension) {
        CompressionIndex = compressindex;
        Extension = extension;
        OutputFormat = outputformat;
    }

    public ImageFormat OutputFormat { get; set; }
    public int CompressionIndex { get; set; }
    public string Extension { get; set; }
}






/// <summary>
/// Flags for which file details appear in the sheet's info block. The constructor turns on every
/// flag except FrameSize, which keeps the bool default of false, and Text starts as an empty
/// name/value pair.
/// </summary>
public class cThumbnailFileInfoFields {
    public cThumbnailFileInfoFields() {
        FileName = true;
        FilePath = true;
        FrameRate = true;
        Duration = true;
        FileSize = true;
        VideoInfo = true;
        AudioInfo = true;
        Text = new sFileInfoField("", "");
    }
    public bool FileName { get; set; }
    public bool FilePath { get; set; }
    public bool FrameRate { get; set; }
    public bool Duration { get; set; }
    public bool FrameSize { get; set; }
    public bool AudioInfo { get; set; }
    public bool VideoInfo { get; set; }
    public bool FileSize { get; set; }
    public sFileInfoField Text { get; set; }
}
/// <summary>
/// The constructor only sets four members, so OverwriteExistingFiles, ExtractFrames and
/// BuildSourceFolderStructure start false and OverrideOutputFileFormatting starts null.
/// </summary>
public class cThumbnailOutputFileOptions {
    public cThumbnailOutputFileOptions() {
        OutputFormat = new cOutputFormat();
        IncludeVideoExtension = false;
        SaveImagesToFolder = string.Empty;
        SaveImagesToSeparateFolder = false;
    }
    public cOutputFormat OutputFormat { get; set; }
    public bool IncludeVideoExtension { get; set; }
    public bool SaveImagesToSeparateFolder { get; set; }
    public string SaveImagesToFolder { get; set; }
    public bool BuildSourceFolderStructure { get; set; }

    public bool OverwriteExistingFiles { get; set; }
    public bool ExtractFrames { get; set; }
    public string OverrideOutputFileFormatting { get; set; }
}
public class cThumbnailFont {
    /// <summary>
    /// Default text style: Courier New 8pt, top-left alignment, no outline or shadow. LineLimit
    /// lays out only whole lines that fit, and EllipsisWord cuts overflowing text at a word
    /// boundary with an ellipsis.
    /// </summary>
    public cThumbnailFont() {
        Font = new Font("Courier New", 8, FontStyle.Regular);
        Outline = false;
        OutlineSize = 1;
        Shadow = false;
        ShadowOffset = new Point(1, 1);
        Colors = new cThumbnailFontColors();
        Margin = 5;
        StringFormat = new StringFormat();
        StringFormat.Alignment = StringAlignment.Near;
        StringFormat.LineAlignment = StringAlignment.Near;
        StringFormat.Trimming = StringTrimming.EllipsisWord;
        StringFormat.FormatFlags = StringFormatFlags.LineLimit;
        SmoothingMode = SmoothingMode.HighQuality;
        TextRenderingHint = TextRenderingHint.SystemDefault;
    }
    /// <summary>
    /// Font and StringFormat are stored by reference, not copied, so two fonts built from one
    /// StringFormat would share alignment changes; the layout constructor clones a template for
    /// each font for this reason.
    /// </summary>
    public cThumbnailFont(Color color, Font font, bool outline, Color outlinecolor, int outlinesize, bool shadow, Color shadowcolor, Point shadowoffset, int margin, StringFormat stringFormat, SmoothingMode smoothingMode, TextRenderingHint textrenderingHint) {
        Font = font;
        Outline = outline;
        OutlineSize = outlinesize;
        Shadow = shadow;
        ShadowOffset = shadowoffset;
        Colors = new cThumbnailFontColors(color, outlinecolor, shadowcolor);
        Margin = margin;
        StringFormat = stringFormat;
        SmoothingMode = smoothingMode;
        TextRenderingHint = textrenderingHint;
    }

    public TextRenderingHint TextRenderingHint { get; set; }
    public SmoothingMode SmoothingMode { get; set; }
    [XmlElement(typeof(int))]
    public StringFormat StringFormat { get; set; }
    public int Margin { get; set; }
    public Font Font { get; set; }
    public cThumbnailFontColors Colors { get; set; }
    public bool Shadow { get; set; }
    public float OutlineSize { get; set; }
    public bool Outline { get; set; }
    public Point ShadowOffset { get; set; }

}
public class cThumbnailLayout {
    /// <summary>
    /// MemberwiseClone is shallow. Value members such as Size, Point, Color and the ints are
    /// copied, but the fonts, their StringFormats, the layout images and SheetFileInfoFields stay
    /// shared with the original. Setting clone.FrameInfoFont.StringFormat.Alignment, for example,
    /// also changes the source layout, so assign new objects to those members instead of mutating
    /// them.
    /// </summary>
    public cThumbnailLayout Clone() {
        return this.MemberwiseClone() as cThumbnailLayout;
    }
    public cThumbnailLayout() {
        // This template is cloned once per font so each font's alignment can be set on its own.
        // FrameInfoFont is then moved to Far/Far (bottom-right) and FrameOverlayTextFont to
        // Center/Center, while the two sheet info fonts keep the Near/Near default.
        var stringFormat = new StringFormat(StringFormatFlags.LineLimit);
        stringFormat.Trimming = StringTrimming.EllipsisWord;

        Columns = 4;

        FrameBackgroundColor = Color.Black;
        FrameBorder = true;
        FrameBorderColor = Color.FromArgb(255, 194, 190, 187);
        FrameBorderSize = 1;

        FrameHeight = 180;
        FrameHeightAuto = true;

        FrameInfoFont = new cThumbnailFont(Color.White, new Font("Consolas", 10, FontStyle.Bold), false, Color.Black, 1, true, Color.Black, new Point(1, 1), 6, (StringFormat)stringFormat.Clone(), SmoothingMode.HighQuality, TextRenderingHint.ClearTypeGridFit);
        FrameInfoFont.StringFormat.Alignment = StringAlignment.Far;
        FrameInfoFont.StringFormat.LineAlignment = StringAlignment.Far;
        FrameKeepAspect = true;

        FrameMargin = 10;
        FrameShowInfo = true;
        FrameWidth = 240;
        // Width is fixed at 240 and height is marked auto, with FrameKeepAspect on; the fixed
        // FrameHeight of 180 is a 4:3 companion to that width.
        FrameWidthAuto = false;

        FrameCrop = true;
        FrameShadow = true;
        FrameShadowColor = Color.Black;
        FrameShadowOffset = new Point(3, 3);
        FrameShadowOpacity = 180;
        FrameShadowRounding = -1;
        FrameBackgroundTransparent = false;

        Rows = 3;

        SheetBackgroundColor = Color.FromArgb(255, 45, 45, 45);
        SheetBorder = true;
        SheetBorderColor = Color.FromArgb(255, 194, 190, 187);
        SheetBorderSize = 1;

        SheetFileInfoBackgroundColor = Color.FromArgb(255, 45, 45, 45);
        SheetFileInfoFont = new cThumbnailFont(Color.White, new Font("Consolas", 10, FontStyle.Bold), false, Color.Black, 1, true, Color.Black, new Point(1, 1), 5, (StringFormat)stringFormat.Clone(), SmoothingMode.HighQuality, TextRenderingHint.ClearTypeGridFit);
        SheetFileInfoHeight = 0;

        SheetMargin = 10;

        SheetShowFileInfo = true;
        // The fields constructor already sets all flags except FrameSize. These assignments
        // therefore only add FrameSize, while VideoInfo and AudioInfo stay true from that
        // constructor. Text is then replaced with a fresh sFileInfoField whose value is set to
        // empty.
        SheetFileInfoFields = new cThumbnailFileInfoFields();
        SheetFileInfoFields.Duration = true;
        SheetFileInfoFields.FileName = true;
        SheetFileInfoFields.FilePath = true;
        SheetFileInfoFields.FileSize = true;
        SheetFileInfoFields.FrameRate = true;
        SheetFileInfoFields.FrameSize = true;
        SheetFileInfoFields.Text = new sFileInfoField();
        SheetFileInfoFields.Text.value = string.Empty;
        SheetShowCustomDataOverlay = false;

        // These two values control the padding between a field's label and its value in the info
        // block: a count of 5 and the '.' character used to fill it.
        SheetFileInfoLinePadding = 5;
        SheetFileInfoLinePaddingChar = '.';

        SheetFileInfoValueFont = new cThumbnailFont(Color.White, new Font("Consolas", 10, FontStyle.Regular), false, Color.Black, 1, true, Color.Black, new Point(1, 1), 5, (StringFormat)stringFormat.Clone(), SmoothingMode.HighQuality, TextRenderingHint.ClearTypeGridFit);



        SheetFileInfoBorder = true;
        SheetFileInfoBorderColor = Color.FromArgb(255, 194, 190, 187);
        SheetFileInfoBorderSize = 1;

        SheetFileInfoShadow = true;
        SheetFileInfoShadowColor = Color.Black;
        SheetFileInfoShadowOffset = new Point(3, 3);
        SheetFileInfoShadowOpacity = 180;
        SheetFileInfoShadowRounding = -1;


        SheetSizeAspect = 0;
        SheetSizeLockAspect = false;

        InterpolationMode = InterpolationMode.HighQualityBicubic;
        SmoothingMode = SmoothingMode.HighQuality;
        TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        // Both images start with a null image at position 0,0 with zero size and no scaling, so
        // the sheet has no background or overlay picture until one is assigned.
        SheetBackgroundImage = new cLayoutImage(null, new Point(0, 0), new Size(0, 0), false, cLayoutImage.ScaleModes.None, 255);
        SheetOverlayImage = new cLayoutImage(null, new Point(0, 0), new Size(0, 0), false, cLayoutImage.ScaleModes.None, 255);

        // Default sheet is 1920x1080, with aspect locking off and SheetSizeAspect left at 0.
        SheetSize = new Size(1920, 1080);
        SheetFileInfoBackgroundTransparent = true;

        // Overlay text is empty by default; its font is styled with yellow fill, a 2px red outline
        // and a black shadow offset by 2,2, centered both ways.
        FrameOverlayText = "";
        FrameOverlayTextFont = new cThumbnailFont(Color.Yellow, new Font("Tahoma", 14, FontStyle.Regular), true, Color.Red, 2, true, Color.Black, new Point(2, 2), 5, (StringFormat)stringFormat.Clone(), SmoothingMode.HighQuality, TextRenderingHint.ClearTypeGridFit);
        FrameOverlayTextFont.StringFormat.Alignment = StringAlignment.Center;
        FrameOverlayTextFont.StringFormat.LineAlignment = StringAlignment.Center;
    }
    public float SheetSizeAspect { get; set; }
    public bool SheetSizeLockAspect { get; set; }
    public bool FrameCrop { get; set; }
    public string FrameOverlayText { get; set; }
    public cThumbnailFont FrameOverlayTextFont { get; set; }
    public bool FrameBackgroundTransparent { get; set; }
    public bool SheetFileInfoBackgroundTransparent { get; set; }
    public Size SheetSize { get; set; }

    public cLayoutImage SheetBackgroundImage { get; set; }
    public cLayoutImage SheetOverlayImage { get; set; }

    public int SheetFileInfoShadowRounding { get; set; }
    public bool SheetFileInfoShadow { get; set; }
    public Point SheetFileInfoShadowOffset { get; set; }
    public int SheetFileInfoShadowOpacity { get; set; }
    public Color SheetFileInfoShadowColor { get; set; }
    public int SheetFileInfoBorderSize { get; set; }
    public Color SheetFileInfoBorderColor { get; set; }
    public bool SheetFileInfoBorder { get; set; }

    public int FrameShadowRounding { get; set; }
    public bool FrameShadow { get; set; }
    public Point FrameShadowOffset { get; set; }
    public int FrameShadowOpacity { get; set; }
    public Color FrameShadowColor { get; set; }
    public TextRenderingHint TextRenderingHint { get; set; }
    public InterpolationMode InterpolationMode { get; set; }
    public SmoothingMode SmoothingMode { get; set; }
    public int Columns { get; set; }
    public int Rows { get; set; }
    public int FrameMargin { get; set; }
    public int SheetMargin { get; set; }
    public bool SheetShowFileInfo { get; set; }
    public cThumbnailFont SheetFileInfoFont { get; set; }
    public bool SheetBorder { get; set; }
    public int SheetBorderSize { get; set; }
    public Color SheetBorderColor { get; set; }
    public Color SheetBackgroundColor { get; set; }
    public Color SheetFileInfoBackgroundColor { get; set; }
    public int SheetFileInfoHeight { get; set; }
    public int FrameWidth { get; set; }
    public int FrameHeight { get; set; }
    public bool FrameWidthAuto { get; set; }
    public bool FrameHeightAuto { get; set; }
    public bool FrameKeepAspect { get; set; }
    public bool FrameShowInfo { get; set; }
    public bool SheetShowCustomDataOverlay { get; set; }
    public bool FrameBorder { get; set; }
    public int FrameBorderSize { get; set; }
    public cThumbnailFont FrameInfoFont { get; set; }
    public Color FrameBorderColor { get; set; }
    public Color FrameBackgroundColor { get; set; }

    public cThumbnailFileInfoFields SheetFileInfoFields { get; set; }
    public int SheetFileInfoLinePadding { get; set; }
    public char SheetFileInfoLinePaddingChar { get; set; }
    public cThumbnailFont SheetFileInfoValueFont { get; set; }
}

/// <summary>
/// SaveRegistration writes the email and key to the registry, and Registered reads them back and
/// passes them to EvalKey, which compares against HashString. Every member except HashString
/// catches all exceptions and returns false, so callers get no error details.
/// </summary>
internal static class cRegistrationHandler {
    /// <summary>
    /// Encodes the text as ASCII, where each non-ASCII character becomes '?'. It then takes the
    /// 16-byte MD5 digest and appends each byte as two lowercase hex digits, giving a 32-character
    /// string; byte 0x0A, for example, becomes "0a". A null Value throws from GetBytes.
    /// </summary>
    internal static string HashString(string Value) {
        var mD5CryptoServiceProvider = new System.Security.Cryptography.MD5CryptoServiceProvider();
        var array = System.Text.Encoding.ASCII.GetBytes(Value);
        array = mD5CryptoServiceProvider.ComputeHash(array);
        string text = "";
        for (int i = 0; i < array.Length; i++) {
            text += array[i].ToString("x2").ToLower();
        }
        return text;
    }

    internal static bool EvalKey(string email, string key) {
        try {
            return cRegistrationHandler.HashString("calvobex2010" + "gvfe" + email.ToLower().Trim()).ToLower() == key.ToLower().Replace("-", "").Replace(" ", "");
        } catch {
            return false;
        }
    }

    internal static bool SaveRegistration(string email, string key) {
        try {
            // Opens the key for writing, creating it if it is absent; CreateSubKey also creates
            // any missing parent keys. The pair is stored exactly as given, not normalized and not
            // checked with EvalKey, so validity is judged only when Registered is read.
            RegistryKey registryKey = Registry.CurrentUser.OpenSubKey("Software\\GD Software\\gvfe\\", RegistryKeyPermissionCheck.ReadWriteSubTree);
            if (registryKey == null) {
                registryKey = Registry.CurrentUser.CreateSubKey("Software\\GD Software\\gvfe\\", RegistryKeyPermissionCheck.ReadWriteSubTree);
            }
            if (registryKey == null) {
                return false;
            }
            registryKey.SetValue("Email", email, RegistryValueKind.String);
            registryKey.SetValue("Key", key, RegistryValueKind.String);
            return true;
        } catch {
            return false;
        }
    }

    internal static bool Registered {
        get {
            try {
                // Opens the key read-only and disposes it through the using block. A missing key
                // or a missing Email or key value gives false. Registry value names are
                // case-insensitive, so reading "key" finds the value written as "Key". A value
                // that is not a string makes the cast throw, which is caught and gives false.
                using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey("Software\\GD Software\\gvfe\\", RegistryKeyPermissionCheck.ReadSubTree)) {
                    if (registryKey == null) {
                        return false;
                    }
                    object value = registryKey.GetValue("Email", null, RegistryValueOptions.None);
                    if (value == null) {
                        return false;
                    }
                    object value2 = registryKey.GetValue("key", null, RegistryValueOptions.None);
                    if (value2 == null) {
                        return false;
                    }
                    return cRegistrationHandler.EvalKey((string)value, (string)value2);
                }
            } catch {
                return false;
            }
        }
    }
}
}
