using System.Drawing;

namespace CALVOBEX.Video;

/// <summary>
/// The facts of a video file. Duration is in seconds; the bit rates are in units of 1024 bits per
/// second.
/// </summary>
public class cVideoInfo
{
    public string File { get; set; }
    public long FileSize { get; set; }
    public double Duration { get; set; }
    public double FrameRate { get; set; }
    public Size FrameSize { get; set; }
    public string VideoCodec { get; set; }
    public long VideoKbps { get; set; }
    public string AudioCodec { get; set; }
    public long AudioKbps { get; set; }
    public cFrame[] Frames { get; set; }
}
