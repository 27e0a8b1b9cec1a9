/*
 * Renders contact sheets from synthetic frames and samples pixels to check sheet sizing, borders,
 * text, overlay text, frame fitting, and background and overlay image placement. Frames builds
 * twelve identical two-colour frames, Sheet renders them through GenerateThumbnail and fails on
 * any error text, and Kinds and Count turn pixels into letters or counts so expectations stay
 * short. Bare strips a layout down so the image tests see only the sheet background and the placed
 * image. The last test pins layout, output and font defaults and what Clone shares.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using CALVOBEX.Graphic;
using CALVOBEX.Video;
using Xunit;

namespace CALVOBEX.Tests;

public class SheetTests
{
    /// <summary>
    /// Metadata the sheet's file panel reads: the 65 s duration formats as 00:01:05, and FileSize
    /// is 2 MiB.
    /// </summary>
    static readonly cVideoInfo info = new()
    {
        File = "/videos/clip.mp4", FileSize = 2 * 1024 * 1024, Duration = 65, FrameRate = 25, FrameSize = new Size(160, 120),
        VideoCodec = "h264", VideoKbps = 900, AudioCodec = "aac", AudioKbps = 128,
    };

    /// <summary>Twelve 160x120 frames: a red band over the top quarter, blue below it.</summary>
    static cFrame[] Frames() => Enumerable.Range(0, 12).Select(i =>
    {
        Bitmap bmp = Clips.Solid(160, 120, Color.Blue);
        using (Graphics g = Graphics.FromImage(bmp)) g.FillRectangle(Brushes.Red, 0, 0, 160, 30);
        // The time text is 00:00:0 plus i mod 10, so frame 11 reads 00:00:01; frame numbers run 1
        // to 12 of 12 and the position is i thousand milliseconds.
        return new cFrame(bmp, new sTime("00:00:0" + i % 10, "", i * 1000), 160, 120, i + 1, 12, TimeSpan.FromSeconds(65));
    }).ToArray();

    static Bitmap Sheet(cThumbnailLayout layout, cFrame[] frames = null)
    {
        string error = "";
        // Null frames means the default twelve; the image tests pass an empty array, giving a
        // sheet with no frames drawn.
        Bitmap sheet = new cThumbnailCreator().GenerateThumbnail(frames ?? Frames(), info, layout, ref error);
        Assert.Equal("", error);
        return sheet;
    }

    /// <summary>r/b: red or blue, R/B: half red or blue over the sheet's background, 0: the
    /// background, k: black, ?: anything else.</summary>
    static string Kinds(Bitmap sheet, params int[] points) => new(Enumerable.Range(0, points.Length / 2).Select(i =>
    {
        Color c = sheet.GetPixel(points[i * 2], points[i * 2 + 1]);
        // Order matters: strong red or blue is tested first, then the looser half-blend
        // thresholds, then dark pixels split at 20 into black and background; for example (140,
        // 20, 25) misses r because R is not above 230, and becomes R.
        return c.R > 230 && c.G < 30 ? 'r' : c.B > 230 && c.R < 30 ? 'b' : c.R > 120 && c.B < 60 ? 'R' : c.B > 120 && c.R < 60 ? 'B'
            : c.R < 60 && c.G < 60 && c.B < 60 ? (c.R < 20 ? 'k' : '0') : '?';
    }).ToArray());

    static int Count(Bitmap sheet, Rectangle area, Func<Color, bool> match)
    {
        int count = 0;
        // Walks the rectangle's half-open bounds, Top up to Bottom minus one and Left up to Right
        // minus one.
        for (int y = area.Top; y < area.Bottom; y++)
            for (int x = area.Left; x < area.Right; x++)
                if (match(sheet.GetPixel(x, y))) count++;
        return count;
    }

    /// <summary>A layout whose cells, borders and panel let the sheet's background show through.</summary>
    static cThumbnailLayout Bare() => new()
    {
        SheetSize = new Size(800, 600), SheetShowFileInfo = false, SheetBorder = false, FrameBackgroundTransparent = true,
        FrameBorder = false, FrameShadow = false, FrameShowInfo = false,
    };

    /// <summary>400x200: red on the left half, blue on the right.</summary>
    static Bitmap TwoColours()
    {
        Bitmap bmp = Clips.Solid(400, 200, Color.Blue);
        using (Graphics g = Graphics.FromImage(bmp)) g.FillRectangle(Brushes.Red, 0, 0, 200, 200);
        return bmp;
    }

    [Fact]
    public void FrameSizedSheet_PanelIsJustTallEnoughForItsRows_AndFillsTheTemplate()
    {
        // Size.Empty lets the sheet take its size from the frame grid and the panel above it.
        var layout = new cThumbnailLayout { SheetSize = Size.Empty };
        // 4 columns of 240 px, 10 px apart and 10 px from the edge; rows of 240 / (4:3) = 180 px.
        int frameHeights = 3 * (180 + 10) + 2 * 10;
        int panel, panelWithText;
        using (Bitmap sheet = Sheet(layout))
        {
            Assert.Equal(4 * 240 + 3 * 10 + 2 * 10, sheet.Width);
            panel = sheet.Height - frameHeights;
        }
        // A Text field with placeholders adds an eighth panel row; its ParsedValue is filled in
        // during rendering from info's file name, duration, video bitrate and frame size.
        layout.SheetFileInfoFields.Text = new sFileInfoField("Note", "{filename} {duration} {videobitrate} {framesize}");
        using (Bitmap sheet = Sheet(layout)) panelWithText = sheet.Height - frameHeights;
        Assert.Equal("clip.mp4 00:01:05 900 Kbps 160 x 120", layout.SheetFileInfoFields.Text.ParsedValue);

        FontMetrics metrics;
        using (var bmp = new Bitmap(1, 1))
        using (Graphics g = Graphics.FromImage(bmp)) metrics = g.GetFontMetrics(layout.SheetFileInfoValueFont.Font);
        Assert.True(metrics.Ascent > metrics.Descent && metrics.Descent > 0 && metrics.Height >= metrics.Ascent + metrics.Descent);
        // Seven rows by default (file, size, frame size, rate, duration, video, audio), the note an eighth.
        Assert.InRange(panel, 7 * metrics.Height, 7 * metrics.Height * 2);
        // The extra row must add roughly one line, between 0.8 and 2 line heights.
        Assert.InRange(panelWithText - panel, metrics.Height * 0.8, metrics.Height * 2);

        // A fixed SheetFileInfoHeight replaces the measured panel, so the sheet is exactly 590 +
        // 100 px high.
        layout.SheetFileInfoHeight = 100;
        using (Bitmap sheet = Sheet(layout)) Assert.Equal(frameHeights + 100, sheet.Height);
    }

    [Theory]
    [InlineData(true, "yr")]
    [InlineData(false, "y")]
    public void FixedSheet_DrawsFramesBordersShadowsTimeTextAndOverlayText(bool outline, string colours)
    {
        var layout = new cThumbnailLayout { SheetSize = new Size(800, 600), SheetFileInfoHeight = 100, FrameOverlayText = "X" };
        layout.FrameOverlayTextFont.Outline = outline;
        layout.FrameOverlayTextFont.OutlineSize = 4;
        layout.FrameOverlayTextFont.Font = new Font(FontFamily.GenericSansSerif, 28, FontStyle.Bold);
        using Bitmap sheet = Sheet(layout);

        // Cells of (800 - 3 * 10 - 2 * 10) / 4 = 187 by (600 - 100 - 2 * 10 - 2 * 10 - 10) / 3 = 150
        // px; the first at 10, 120, below the panel.
        Color border = Color.FromArgb(194, 190, 187);
        // The same border colour shows at the sheet edge, at the panel's corner and at the first
        // cell's left edge.
        Assert.Equal(border, sheet.GetPixel(0, 300));
        Assert.Equal(border, sheet.GetPixel(10, 60));
        Assert.Equal(border, sheet.GetPixel(10, 200));
        // Across the first cell: blue frame inside, black just past its right edge at 199 (the
        // shadow), background in the gap at 203; the panel shows black at 790 and background at
        // 795 the same way.
        Assert.Equal("bk0k0", Kinds(sheet, 30, 200, 199, 200, 203, 200, 790, 60, 795, 60));
        // White pixels near the first cell's bottom right, which ends at x 197 and y 270, are the
        // frame's time text.
        Assert.True(Count(sheet, new Rectangle(130, 245, 60, 22), c => c.R > 200 && c.G > 200 && c.B > 200) > 20);
        string found = "";
        // The overlay X is searched for in the middle of the first cell: yellow glyph pixels in
        // both cases, red ones only when the 4 px outline is turned on.
        if (Count(sheet, new Rectangle(60, 165, 90, 60), c => c.R > 200 && c.G > 200 && c.B < 60) > 20) found += "y";
        if (Count(sheet, new Rectangle(60, 165, 90, 60), c => c.R > 200 && c.G < 60 && c.B < 60) > 20) found += "r";
        Assert.Equal(colours, found);
    }

    [Theory]
    [InlineData(false, true, "kr")]
    [InlineData(true, true, "bb")]
    [InlineData(false, false, "br")]
    public void FixedSheet_CropsLetterboxesOrStretchesTheFrames(bool crop, bool keepAspect, string kinds)
    {
        // Cells of 237x120 hold the 4:3 frames: cropped, letterboxed, or stretched.
        var layout = new cThumbnailLayout { SheetSize = new Size(1000, 400), SheetShowFileInfo = false, FrameCrop = crop, FrameKeepAspect = keepAspect };
        using Bitmap sheet = Sheet(layout);
        // (30, 80) lies left of a centred 4:3 frame, black only when the frame keeps its aspect
        // uncropped; (110, 30) sits near the cell top, red unless cropping has cut off the frame's
        // top.
        Assert.Equal(kinds, Kinds(sheet, 30, 80, 110, 30));
    }

    [Theory]
    [InlineData(cLayoutImage.ScaleModes.None, false, 255, "r000")]
    [InlineData(cLayoutImage.ScaleModes.None, true, 255, "0r00")]
    [InlineData(cLayoutImage.ScaleModes.Stretch, false, 255, "rrbr")]
    [InlineData(cLayoutImage.ScaleModes.Fit, false, 255, "rr00")]
    [InlineData(cLayoutImage.ScaleModes.Fit, true, 255, "rr0r")]
    [InlineData(cLayoutImage.ScaleModes.Fit, true, 128, "RR0R")]
    public void BackgroundImage_IsPlacedByItsScaleModeAndOpacity(cLayoutImage.ScaleModes mode, bool center, int opacity, string kinds)
    {
        cThumbnailLayout layout = Bare();
        // Point.Empty and Size.Empty give no box, so the 400x200 image is placed against the whole
        // 800x600 sheet.
        layout.SheetBackgroundImage = new cLayoutImage(TwoColours(), Point.Empty, Size.Empty, center, mode, opacity);
        using Bitmap sheet = Sheet(layout, []);
        // None puts the image at the corner or, centred, at 200, 200 to 600, 400; Stretch fills
        // the sheet with red up to x 400; Fit scales to 800x400, covering rows 0 to 400, or 100 to
        // 500 when centred; at opacity 128 the reds and blues turn half strength.
        Assert.Equal(kinds, Kinds(sheet, 100, 150, 300, 300, 700, 550, 100, 450));
    }

    [Theory]
    [InlineData(cLayoutImage.ScaleModes.None, 255, "rrr")]
    [InlineData(cLayoutImage.ScaleModes.Stretch, 255, "rbb")]
    [InlineData(cLayoutImage.ScaleModes.Fit, 255, "rb0")]
    [InlineData(cLayoutImage.ScaleModes.Fit, 128, "RB0")]
    public void OverlayImage_IsPlacedInItsBoxByItsScaleModeAndOpacity(cLayoutImage.ScaleModes mode, int opacity, string kinds)
    {
        cThumbnailLayout layout = Bare();
        // The box spans (100, 100) to (400, 350).
        layout.SheetOverlayImage = new cLayoutImage(TwoColours(), new Point(100, 100), new Size(300, 250), false, mode, opacity);
        using Bitmap sheet = Sheet(layout, []);
        // None draws full size from the box corner, so red covers x 100 to 300 and all three
        // points; Stretch squeezes to 300 wide, ending red at x 250; Fit scales to 300x150,
        // leaving y 275 empty.
        Assert.Equal(kinds, Kinds(sheet, 150, 150, 275, 150, 275, 275));
    }

    [Fact]
    public void LayoutDefaults_AndClone_AsTheSheetUsesThem()
    {
        var layout = new cThumbnailLayout();
        Assert.Equal((4, 3, new Size(1920, 1080)), (layout.Columns, layout.Rows, layout.SheetSize));
        // A fresh field set has FrameSize off while the layout's own set turns it on, as the seven
        // default panel rows need.
        Assert.False(new cThumbnailFileInfoFields().FrameSize);
        Assert.True(layout.SheetFileInfoFields.FrameSize);
        Assert.Equal(StringAlignment.Far, layout.FrameInfoFont.StringFormat.Alignment);
        Assert.Equal(StringAlignment.Near, layout.SheetFileInfoFont.StringFormat.Alignment);
        Assert.Equal(StringAlignment.Center, layout.FrameOverlayTextFont.StringFormat.Alignment);

        cThumbnailLayout clone = layout.Clone();
        clone.Columns = 2;
        Assert.Equal(4, layout.Columns);
        // Clone shares these members by reference, so changing a font or field set through the
        // clone changes the original too.
        Assert.Same(layout.FrameInfoFont, clone.FrameInfoFont);
        Assert.Same(layout.SheetFileInfoFields, clone.SheetFileInfoFields);

        var output = new cThumbnailOutputFileOptions();
        Assert.Equal((ImageFormat.Jpeg, 100, ""), (output.OutputFormat.OutputFormat, output.OutputFormat.CompressionIndex, output.OutputFormat.Extension));
        Assert.False(output.IncludeVideoExtension || output.OverwriteExistingFiles);
        var font = new cThumbnailFont();
        Assert.Equal((Color.White, Color.Black, 1f, false), (font.Colors.Color, font.Colors.OutlineColor, font.OutlineSize, font.Outline));
    }
}
