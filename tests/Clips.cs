using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;

// libgdiplus's text drawing is not thread-safe: sheets drawn on two threads at once can crash the
// test host, so the test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CALVOBEX.Tests;

/// <summary>
/// Clips made once a run with ffmpeg's lavfi sources, and folders for the tests, in a temp folder.
/// </summary>
static class Clips
{
    static readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "calvobex-tests-" + Guid.NewGuid().ToString("N"))).FullName;
    static readonly ConcurrentDictionary<string, Lazy<string>> made = new();

    /// <summary>10 s of testsrc at 320x240 and 25 fps, with a sine audio track.</summary>
    public static string Test => Make("test.mp4", "-f lavfi -i testsrc=s=320x240:r=25:d=10 -f lavfi -i sine=d=10 -c:v libx264 -pix_fmt yuv420p -c:a aac -shortest");
    /// <summary>4 s of black, then 6 s of testsrc.</summary>
    public static string BlackStart => Make("black.mp4", "-f lavfi -i color=black:s=320x240:r=25:d=4 -f lavfi -i testsrc=s=320x240:r=25:d=6 -filter_complex [0][1]concat=n=2:v=1:a=0 -c:v libx264 -pix_fmt yuv420p");
    /// <summary>Scrolling testsrc interlaced, so that its two fields differ.</summary>
    public static string Interlaced => Make("interlaced.mp4", "-f lavfi -i testsrc=s=320x240:r=50:d=4 -vf scroll=h=0.05,interlace -c:v libx264 -crf 0 -pix_fmt yuv420p");
    /// <summary>A text file named as a video.</summary>
    public static string NotAVideo => made.GetOrAdd("text.mp4", name => new Lazy<string>(() => { string path = Path.Combine(root, name); File.WriteAllText(path, "not a video"); return path; })).Value;

    public static string NewFolder() => Directory.CreateDirectory(Path.Combine(root, Guid.NewGuid().ToString("N"))).FullName;

    public static string CopyTo(string clip, string folder, string name)
    {
        Directory.CreateDirectory(folder);
        File.Copy(clip, Path.Combine(folder, name));
        return Path.Combine(folder, name);
    }

    static string Make(string name, string arguments) => made.GetOrAdd(name, _ => new Lazy<string>(() =>
    {
        string path = Path.Combine(root, name);
        using Process ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", "-nostdin -v error -y " + arguments + " " + path) { UseShellExecute = false });
        ffmpeg.WaitForExit();
        if (ffmpeg.ExitCode != 0) throw new InvalidOperationException("ffmpeg could not make " + name);
        return path;
    })).Value;

    /// <summary>Mean of how far each line's green stands out from the mean of the lines above and
    /// below it: high where the two fields of an interlaced frame differ.</summary>
    public static double Combing(Bitmap bmp)
    {
        double sum = 0;
        for (int y = 1; y < bmp.Height - 1; y++)
            for (int x = 0; x < bmp.Width; x += 2)
                sum += Math.Abs(2 * bmp.GetPixel(x, y).G - bmp.GetPixel(x, y - 1).G - bmp.GetPixel(x, y + 1).G);
        return sum / ((bmp.Height - 2) * (bmp.Width / 2));
    }

    /// <summary>A sample of pixels that tells two pictures apart.</summary>
    public static string Signature(Bitmap bmp)
    {
        var text = new System.Text.StringBuilder();
        for (int y = 0; y < bmp.Height; y += bmp.Height / 16)
            for (int x = 0; x < bmp.Width; x += bmp.Width / 16)
                text.Append(bmp.GetPixel(x, y).ToArgb().ToString("x8"));
        return text.ToString();
    }

    public static Bitmap Solid(int width, int height, Color color)
    {
        var bmp = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using (Graphics g = Graphics.FromImage(bmp)) g.Clear(color);
        return bmp;
    }
}
