using System;

namespace CALVOBEX.Video;

/// <summary>
/// A frame position: time is the "hh:mm:ss" or percentage text shown on the sheet, orgTime the
/// position as it was asked for, and millisecond the point that is sought.
/// </summary>
public struct sTime
{
    public sTime(string time, string orgTime, int millisecond)
    {
        this.time = time;
        this.orgTime = orgTime;
        this.millisecond = millisecond;
    }
    public string time;
    public string orgTime;
    public int millisecond;

    public TimeSpan Duration
    {
        get { return TimeSpan.FromMilliseconds(millisecond); }
    }
}
