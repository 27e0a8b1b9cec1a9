using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using CALVOBEX.Imageing;
using CALVOBEX.Video;
using Xunit;

namespace CALVOBEX.Tests;

public class BlankDetectionTests
{
    static Bitmap Checker(PixelFormat format = PixelFormat.Format24bppRgb)
    {
        var bmp = new Bitmap(64, 48, format);
        for (int y = 0; y < bmp.Height; y++)
            for (int x = 0; x < bmp.Width; x++)
                bmp.SetPixel(x, y, (x / 8 + y / 8) % 2 == 0 ? Color.Black : Color.White);
        return bmp;
    }

    [Fact]
    public void Extension_TellsBlankFromBusyPictures_ByModeAndByTolerance()
    {
        using Bitmap grey = Clips.Solid(64, 48, Color.Gray), busy = Checker();
        Assert.True(grey.IsBlank(out double sd, eBlankFrameDetectionModes.Blanks));
        Assert.Equal(0, sd);
        Assert.False(busy.IsBlank(out sd, eBlankFrameDetectionModes.AdvancedBlanks));
        Assert.InRange(sd, 7000000, 9000000);
        Assert.False(grey.IsBlank(out sd, eBlankFrameDetectionModes.None));

        Assert.True(grey.IsBlank(out _));
        Assert.False(busy.IsBlank(out _, 1500000));
        Assert.True(busy.IsBlank(out _, 9000000));
        Assert.Equal(0, grey.GetStdDevOriginal());
        Assert.InRange(busy.GetStdDevOriginal(), 7000000, 9000000);

        using Bitmap argb = Checker(PixelFormat.Format32bppArgb);
        Assert.Equal((24, 32), (busy.GetBitsPerPixel(), argb.GetBitsPerPixel()));
        Assert.Equal(busy.GetStdDev(), argb.GetStdDev(), 3);
    }

    [Fact]
    public void BitmapFunctions_TellBlankFromBusy_ForAFileAndABitmap()
    {
        string file = Path.Combine(Clips.NewFolder(), "busy.png");
        using (Bitmap busy = Checker()) busy.Save(file, ImageFormat.Png);
        Assert.False(BitmapFunctions.IsBlank(file, 1500000));
        Assert.True(BitmapFunctions.IsBlank(file, 9000000));

        using Bitmap grey = Clips.Solid(64, 48, Color.Gray), checker = Checker();
        Assert.True(BitmapFunctions.IsBlank(grey, eBlankFrameDetectionModes.Blanks));
        Assert.False(BitmapFunctions.IsBlank(grey, eBlankFrameDetectionModes.None));
        Assert.Equal(checker.GetStdDev(), BitmapFunctions.GetStdDev(checker), 3);
        Assert.Equal(0, BitmapFunctions.GetStdDev(null));

        // Rows padded past their width, and four bytes a pixel, are read pixel by pixel.
        using Bitmap padded = Clips.Solid(301, 20, Color.FromArgb(10, 200, 30)), argb = Checker(PixelFormat.Format32bppArgb);
        Assert.Equal(0, BitmapFunctions.GetStdDev(padded));
        Assert.Equal(checker.GetStdDev(), BitmapFunctions.GetStdDev(argb), 3);
    }
}

public class ImageExporterTests
{
    [Fact]
    public void DialogFilter_ListsEachExtension_AndPicksTheIndex()
    {
        string filter = ImageExporter.GetDialogFilterFromExtensionList("*.bmp;*.jpg", true, "Images", "All Files", out int index, ImageExporter.FilterTypes.Extension, ".jpg");
        Assert.Equal("Images|*.bmp;*.jpg|bmp file|*.bmp|jpg file|*.jpg|All Files|*.*", filter);
        Assert.Equal(3, index);
        ImageExporter.GetDialogFilterFromExtensionList("*.bmp;*.jpg", true, "Images", "All Files", out index, ImageExporter.FilterTypes.AllFiles);
        Assert.Equal(4, index);
        Assert.Equal("Images|*.png|png file|*.png", ImageExporter.GetDialogFilterFromExtensionList("*.png", false, "Images", "All", out index));
        Assert.Equal(1, index);
    }

    [Fact]
    public void FormatsAndExtensions_MapBothWays()
    {
        Assert.Equal(".jpg", ImageExporter.GetExtensionFromImageFormat(ImageFormat.Jpeg));
        Assert.Equal(".tif", ImageExporter.GetExtensionFromImageFormat(ImageFormat.Tiff));
        Assert.Equal(".bmp", ImageExporter.GetExtensionFromImageFormat(ImageFormat.MemoryBmp));
        Assert.Equal(ImageFormat.Jpeg, ImageExporter.GetImageFormatFromExtension(".JPEG"));
        Assert.Equal(ImageFormat.Png, ImageExporter.GetImageFormatFromExtension("png"));
        Assert.Equal(ImageFormat.Bmp, ImageExporter.GetImageFormatFromExtension("*.png"));
        Assert.True(ImageExporter.SupportsCompression("jpg"));
        Assert.False(ImageExporter.SupportsCompression(ImageFormat.Png));
        Assert.Equal("image/png", ImageExporter.GetImageTypeMimeType(ImageFormat.Png));
        Assert.Equal("image/webp", ImageExporter.GetMimeFromRegistry(".webp"));
    }

    [Fact]
    public void SaveImage_WritesFilesAndStreams_WithJpegQuality_AndReportsFailure()
    {
        string folder = Clips.NewFolder();
        using Bitmap picture = new Bitmap(Image.FromFile(CheckerFile(folder)));
        string err = "";
        Assert.True(ImageExporter.SaveImage(picture, Path.Combine(folder, "high.jpg"), ImageFormat.Jpeg, 95, ref err));
        Assert.True(ImageExporter.SaveImage((Image)picture, Path.Combine(folder, "low.jpg"), ImageFormat.Jpeg, 5, ref err));
        Assert.True(new FileInfo(Path.Combine(folder, "low.jpg")).Length < new FileInfo(Path.Combine(folder, "high.jpg")).Length);
        using (Image saved = Image.FromFile(Path.Combine(folder, "low.jpg"))) Assert.Equal(ImageFormat.Jpeg, saved.RawFormat);

        Assert.True(ImageExporter.SaveImage(picture, out Stream stream, ImageFormat.Png, 100, ref err));
        stream.Position = 0;
        using (Image saved = Image.FromStream(stream)) Assert.Equal((ImageFormat.Png, picture.Size), (saved.RawFormat, saved.Size));
        Assert.True(ImageExporter.SaveImage(picture, out Stream jpeg, ImageFormat.Jpeg, 50, ref err));
        Assert.True(jpeg.Length > 0);

        Assert.Equal("", err);
        Assert.False(ImageExporter.SaveImage(picture, Path.Combine(folder, "missing", "x.png"), ImageFormat.Png, 100, ref err));
        Assert.NotEqual("", err);
    }

    internal static string CheckerFile(string folder)
    {
        string file = Path.Combine(folder, "picture.png");
        using Bitmap bmp = new Bitmap(200, 100);
        using (Graphics g = Graphics.FromImage(bmp))
        using (var brush = new LinearGradientBrush(new Rectangle(0, 0, 200, 100), Color.Red, Color.Blue, 30f))
            g.FillRectangle(brush, 0, 0, 200, 100);
        bmp.Save(file, ImageFormat.Png);
        return file;
    }
}

public class ResizerTests
{
    static Bitmap Picture() => Clips.Solid(400, 300, Color.Blue);

    static Bitmap Get(Bitmap source, int width, int height, bool keepAspect, Color background, bool upSize) =>
        new Resizer(source).GetBitmap(width, height, keepAspect, SmoothingMode.None, InterpolationMode.NearestNeighbor, CompositingQuality.Default, ImageFormat.Png, 100, background, upSize);

    [Fact]
    public void GetBitmap_KeepsTheAspect_FillsTheBackground_AndUpSizesOnlyWhenAllowed()
    {
        using Bitmap source = Picture();
        using (Bitmap fitted = Get(source, 200, 200, true, Color.Empty, false)) Assert.Equal(new Size(200, 150), fitted.Size);
        using (Bitmap squeezed = Get(source, 200, 200, false, Color.Empty, false)) Assert.Equal(new Size(200, 200), squeezed.Size);
        using (Bitmap boxed = Get(source, 200, 200, true, Color.Red, false))
        {
            Assert.Equal(new Size(200, 200), boxed.Size);
            Assert.Equal(Color.FromArgb(255, 0, 0), boxed.GetPixel(100, 5));
            Assert.Equal(Color.FromArgb(0, 0, 255), boxed.GetPixel(100, 100));
        }
        using (Bitmap kept = Get(source, 800, 800, true, Color.Empty, false)) Assert.Equal(new Size(400, 300), kept.Size);
        using (Bitmap grown = Get(source, 800, 800, true, Color.Empty, true)) Assert.Equal(new Size(800, 600), grown.Size);
        using (Bitmap error = new Resizer().GetBitmap(10, 10, true, SmoothingMode.None, InterpolationMode.Default, CompositingQuality.Default, ImageFormat.Png, 100, false))
            Assert.Equal(new Size(100, 50), error.Size);

        int w = 0, h = 0;
        Resizer.CalculateAspectRatio(300, 400, 200, 200, ref w, ref h);
        Assert.Equal((150, 200), (w, h));
    }

    [Fact]
    public void Conversions_RoundTripThroughBytesAndFormats()
    {
        string folder = Clips.NewFolder();
        using Bitmap source = new Bitmap(ImageExporterTests.CheckerFile(folder));
        using (Bitmap jpeg = Resizer.ConvertImageFormat(source, ImageFormat.Jpeg, 50)) Assert.Equal(ImageFormat.Jpeg, jpeg.RawFormat);
        using (Bitmap png = source.ToImageFormat(ImageFormat.Png)) Assert.Equal(ImageFormat.Png, png.RawFormat);
        Assert.Null(((Bitmap)null).ToImageFormat(ImageFormat.Png));
        Assert.Equal("image/x-png", Resizer.MimeTypeFromImageFormat(ImageFormat.Png));
        Assert.Throws<ArgumentException>(() => Resizer.MimeTypeFromImageFormat(ImageFormat.Icon));

        new Resizer().SaveJpeg(Path.Combine(folder, "q.jpg"), source, 40);
        using (Image saved = Image.FromFile(Path.Combine(folder, "q.jpg"))) Assert.Equal(ImageFormat.Jpeg, saved.RawFormat);
        Assert.Throws<ArgumentOutOfRangeException>(() => new Resizer().SaveJpeg(Path.Combine(folder, "r.jpg"), source, 101));

        byte[] bytes = Resizer.BitmapToByteArray(source);
        using (Bitmap back = Resizer.ByteArrayToBitmap(bytes)) Assert.Equal(source.GetPixel(150, 50), back.GetPixel(150, 50));
        using (Image back = Resizer.ByteArrayToImage(BitmapFunctions.BitmapToByteArray(source))) Assert.Equal(source.Size, back.Size);
        using (Bitmap back = BitmapFunctions.BitmapFromByteArray(source.ToByteArray())) Assert.Equal(source.GetPixel(150, 50), back.GetPixel(150, 50));
        using (Bitmap broken = Resizer.ByteArrayToBitmap(null)) Assert.Equal(new Size(60, 60), broken.Size);
        Assert.Null(BitmapFunctions.BitmapFromByteArray([1, 2, 3]));
    }
}
