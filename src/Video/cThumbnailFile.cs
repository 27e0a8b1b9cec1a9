using System;

namespace CALVOBEX.Video;

/// <summary>
/// A video file in the queue of cThumbnailCreator and what became of it.
/// </summary>
public class cThumbnailFile : IDisposable
{
    public cThumbnailFile(string inputFilePath)
    {
        this.InputFilePath = inputFilePath;
    }
    public string InputFilePath { get; set; }
    public cVideoInfo VideoInfo { get; set; }
    /// <summary>
    /// Set by an OnBeforeProcessingFile handler to leave the file out.
    /// </summary>
    public bool Skip { get; set; }
    public bool Processed { get; set; }
    public bool HasError { get; set; }
    public string Error { get; set; }
    public int GoodFrames { get; set; }
    public int BadFrames { get; set; }

    /// <summary>
    /// Releases the bitmaps of the extracted frames; InputFilePath stays readable.
    /// </summary>
    public void Dispose()
    {
        if (this.VideoInfo == null || this.VideoInfo.Frames == null) return;
        foreach (cFrame frame in this.VideoInfo.Frames)
        {
            frame?.Bmp?.Dispose();
        }
    }
}
