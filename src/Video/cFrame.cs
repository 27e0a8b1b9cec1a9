using System;
using System.Drawing;

namespace CALVOBEX.Video;

/// <summary>
/// One extracted frame: its picture, the position it was taken from and its place on the sheet.
/// </summary>
public class cFrame
{
    public cFrame(Bitmap bmp, sTime time, int width, int height, int frameNumber, int totalFrames, TimeSpan videoDuration)
    {
        this.Bmp = bmp;
        this.Time = time;
        this.Width = width;
        this.Height = height;
        this.FrameNumber = frameNumber;
        this.TotalFrames = totalFrames;
        this.VideoDuration = videoDuration;
    }
    public Bitmap Bmp { get; set; }
    public sTime Time { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public int FrameNumber { get; set; }
    public int TotalFrames { get; set; }
    public TimeSpan VideoDuration { get; set; }
}
