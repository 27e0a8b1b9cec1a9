/*
 * Extracts still frames from a video file through EmguFFmpeg's MediaReader and reports them to
 * subscribers as it goes. GetFramesArrayFFmpeg opens the file and stores its facts in
 * LastVideoInfo. It turns a position string into a list of seek times, then for each time seeks
 * and decodes one bitmap through getReaderFrame, optionally stepping away from frames judged
 * blank. Progress and each finished frame go out through ProgressChanged and NewFrame, whose
 * raisers marshal calls onto subscribers that implement ISynchronizeInvoke. Another thread can
 * steer a run through ThreadPaused, ThreadPauseDelay and the cancellation token, which are polled
 * between frames and between blank-search steps.
 */
using CALVOBEX.Imageing;
using EmguFFmpeg;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;

namespace CALVOBEX.Video
{
    public partial class cFrameExtractor
    {
        #region constants
        /// <summary>
        /// Semicolon-separated wildcard patterns, one for each extension, in the form that file
        /// filters use.
        /// </summary>
        public const string supported_video_extensions =
          "*.3gp;*.3g2;*.asf;*.wmv;*.avi;*.divx;*.evo;*.f4v;*.flv;" +
          "*.mkv;*.mk3d;*.mp4;*.mpg;*.mpeg;*.m2p;*.ps;*.ts;*.m2ts;*.mxf;" +
          "*.ogg;*.ogv;*.ogx;*.org;*.mov;*.qt;*.rmvb;*.vob;*.webm;*.mka;*.m1v;*.mpe;" +
          "*.m2v;*.mpv2;*.mp2v;*.mp2;*.m2t;*.mts;*.pva;*.tp;*.tpr;*.m4v;" +
          "*.mp4v;*.mpv4;*.m4a;*.3gpp;*.3gp2;*.hdmov";
        #endregion

        #region events
        /// <summary>
        /// Raised before each frame is sought, and once with all zeros while the stream opens.
        /// curFrame is 1-based and TotalFrames is the number of positions. pct runs from
        /// 100/TotalFrames up to 100, and fps is frames started per second since extraction began,
        /// counting the current one.
        /// </summary>
        public delegate void CurrentProgressDelegate(string file, string status, int curFrame, int TotalFrames, float fps, float pct);
        public event CurrentProgressDelegate ProgressChanged;
        //
        public delegate void FrameUpdateDelegate(cFrame frame, string file, string status, float fps, float pct, bool seeking, bool badFrame);
        /// <summary>
        /// Raised as each frame is delivered. seeking is true while the blank search is still
        /// moving that frame's position, and badFrame is true when the bitmap is a black
        /// placeholder rather than decoded video.
        /// </summary>
        public event FrameUpdateDelegate NewFrame;
        #endregion

        #region properties
        private bool _deInterlace;
        /// <summary>
        /// Polled by GetFramesArrayFFmpeg before each frame and before each blank-search step;
        /// while it is true the extraction thread sleeps in ThreadPauseDelay steps. Each run starts
        /// by setting it back to false.
        /// </summary>
        public bool ThreadPaused { get; set; }
        /// <summary>
        /// Sleep length in milliseconds between pause polls. This also bounds how long a
        /// cancellation takes to be noticed while paused.
        /// </summary>
        public int ThreadPauseDelay
        {
            get { return _ThreadPauseDelay; }
            set { _ThreadPauseDelay = value; }
        }
        private int _ThreadPauseDelay = 250;
        public int ffmpegTimeout = 30000;
        /// <summary>
        /// Blank-search step as a percent of the video duration. A value of 5 on a 600-second video
        /// moves 30 seconds a step, and steps under one second are raised to one.
        /// </summary>
        public double blankPctSearch = 5;
        /// <summary>
        /// Replaced at the start of every GetFramesArrayFFmpeg run. Its FrameSize is then
        /// overwritten with the first decoded bitmap's size.
        /// </summary>
        public cVideoInfo LastVideoInfo = new cVideoInfo();
        /// <summary>
        /// Read by getReaderFrame on every seek, so a change during a run applies from the next
        /// frame or blank-search step.
        /// </summary>
        public bool DeInterlace
        {
            get { return _deInterlace; }
            set { _deInterlace = value; }
        }
        #endregion

        public enum eOverlayTypes
        {
            overlayNone,
            overlayFrames,
            overlayThumb,
        }

        public enum eOverlayModes
        {
            overlayCentered,
            overlayStretcted,
            overlayClipped,
        }

        /// <summary>
        /// Only sets the deinterlace choice; every other setting keeps its field default.
        /// </summary>
        public cFrameExtractor(bool deInterlace)
        {
            _deInterlace = deInterlace;
        }

        #region helpers
        /// <summary>
        /// Turns a percentage string such as "25%" into an "hh:mm:ss" offset into duration: with
        /// 200 seconds, 25% gives 50 seconds and "00:00:50". Only the hour, minute and second
        /// components are written, so fractions of a second are dropped. Any parse failure returns
        /// the input unchanged.
        /// </summary>
        string convertPctToTime(string pct, TimeSpan duration)
        {
            string tmp = "";
            try
            {
                // Finds the current culture's decimal separator by formatting 0.2, then maps the
                // other separator onto it so both "12.5%" and "12,5%" parse.
                string sep = (0.2.ToString().IndexOf(",") > -1 ? "," : ".");
                string cvsep = (sep == "." ? "," : ".");
                string repsep = (sep == "." ? "." : ",");
                TimeSpan ts = TimeSpan.FromSeconds(duration.TotalSeconds / 100 * (double.Parse(pct.Replace("%", "").Replace(cvsep, repsep))));

                tmp = ts.Hours.ToString("00") + ":" + ts.Minutes.ToString("00") + ":" + ts.Seconds.ToString("00");
            }
            catch
            {
                tmp = pct;
            }

            return tmp;
        }

        /// <summary>
        /// Builds drawing attributes that leave red, green and blue unchanged and multiply each
        /// pixel's alpha by alpha, so 0.5 draws a bitmap half transparent.
        /// </summary>
        ImageAttributes GetImageAttributesAlpha(float alpha)
        {
            float[][] matrixItems ={ 
               new float[] {1, 0, 0, 0, 0},
               new float[] {0, 1, 0, 0, 0},
               new float[] {0, 0, 1, 0, 0},
               new float[] {0, 0, 0, alpha, 0}, 
               new float[] {0, 0, 0, 0, 1}};

            ColorMatrix colorMatrix = new ColorMatrix(matrixItems);

            ImageAttributes imageAtt = new ImageAttributes();
            imageAtt.SetColorMatrix(colorMatrix, ColorMatrixFlag.Default,ColorAdjustType.Bitmap);

            return imageAtt;
        }

        /// <summary>
        /// Formats a byte count for the log line. Base is the whole part of log base 1024 of Size
        /// and picks the unit: 5,000,000 bytes gives about 2.2, so Base 2, and 4.77 rounds under
        /// "#,0" to "5 MB". Counts under 1 give "0 bytes", counts at or above 1024^5 fall through
        /// to "- -", and any exception gives an empty string.
        /// </summary>
        string ConvBytes(long Size)
        {
            try
            {
                if (Size < 1)
                {
                    return "0 bytes";
                }

                // Size in bytes
                // Calculates a logarithm in a given base
                long Base = (long)(Math.Log(Size) / Math.Log(1024));

                switch (Base)
                {
                    case 0:
                        {
                            return (Size).ToString("0") + " bytes";
                        }
                    case 1:
                        {
                            // Integer division truncates here, so 1,500 bytes show as "1 KB",
                            // while the larger units divide as doubles and round.
                            return (Size / 1024).ToString("#,0") + " KB";
                        }
                    case 2:
                        {
                            return (Size / 1024d / 1024d).ToString("#,0") + " MB";
                        }
                    case 3:
                        {
                            return (Size / 1024d / 1024d / 1024d).ToString("#,0") + " GB";
                        }
                    case 4:
                        {
                            return (Size / 1024d / 1024d / 1024d / 1024d).ToString("#,0") + " TB";
                        }
                }

                return "- -";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Calls each NewFrame subscriber in turn. A subscriber whose target is an
        /// ISynchronizeInvoke that needs invocation, such as a WinForms control, is called on its
        /// own thread; others run on the extraction thread. An exception from one subscriber is
        /// swallowed so the rest, and the extraction, carry on.
        /// </summary>
        void RaiseNewFrame(cFrame frame, string file, string status, float fps, float pct, bool seeking, bool badFrame)
        {
            // Copy to a temporary variable to be thread-safe.
            FrameUpdateDelegate handler = NewFrame;
            if (handler != null)
            {
                foreach (FrameUpdateDelegate del in handler.GetInvocationList())
                {
                    // Marshals the event on the Invocating thread
                    ISynchronizeInvoke syncInvoke = del.Target as ISynchronizeInvoke;
                    try
                    {
                        if ((syncInvoke != null) && syncInvoke.InvokeRequired)
                        {
                            // Invoke blocks the extraction thread until the UI thread has run
                            // this subscriber.
                            syncInvoke.Invoke(del, new object[] { frame, file, status, fps, pct, seeking, badFrame });
                        }
                        else
                        {
                            del(frame, file, status, fps, pct, seeking, badFrame);
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Same delivery rules as RaiseNewFrame, applied to ProgressChanged. A marshalled call
        /// blocks the extraction thread until that subscriber returns.
        /// </summary>
        void RaiseProgressChanged(string file, string status, int curFrame, int TotalFrames, float fps, float pct)
        {
            // Copy to a temporary variable to be thread-safe.
            CurrentProgressDelegate handler = ProgressChanged;
            if (handler != null)
            {
                foreach (CurrentProgressDelegate del in handler.GetInvocationList())
                {
                    // Marshals the event on the Invocating thread
                    ISynchronizeInvoke syncInvoke = del.Target as ISynchronizeInvoke;
                    try
                    {
                        if ((syncInvoke != null) && syncInvoke.InvokeRequired)
                        {
                            syncInvoke.Invoke(del, new object[] { file, status, curFrame, TotalFrames, fps, pct });
                        }
                        else
                        {
                            del(file, status, curFrame, TotalFrames, fps, pct);
                        }
                    }
                    catch { }
                }
            }
        }

        #endregion

        #region FFMpeg
        /// <summary>
        /// Reads a file's codecs, bitrates, duration, frame rate and frame size without decoding
        /// frames. Bitrates are divided by 1024 with integer division and reported as 0 when not
        /// positive. On any failure it returns null with the exception message in error; on success
        /// error is empty.
        /// </summary>
        public static cVideoInfo GetVideoInfoFFmpeg(string videoFilePath, out string error)
        {
            try
            {
                using (MediaReader reader = new MediaReader(videoFilePath, null, null))
                {
                    cVideoInfo lv = new cVideoInfo();
                    lv.AudioCodec = reader.AudioCodecName;
                    lv.AudioKbps = reader.AudioBitRate > 0 ? reader.AudioBitRate / 1024 : 0;
                    lv.Duration = reader.Duration.TotalSeconds;
                    lv.File = videoFilePath;
                    lv.FileSize = new FileInfo(videoFilePath).Length;
                    lv.FrameRate = reader.FrameRate;
                    lv.FrameSize = reader.Size;
                    lv.VideoCodec = reader.VideoCodecName;
                    lv.VideoKbps = reader.VideoBitRate > 0 ? reader.VideoBitRate / 1024 : 0;

                    error = "";

                    return lv;
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Seeks the first video stream to position and decodes packets until one yields a video
        /// frame, which is returned as a bitmap. A file with no video stream makes First throw, and
        /// running out of packets returns null.
        /// </summary>
        Bitmap extractReaderFrame(MediaReader reader, TimeSpan position)
        {
            int videoStreamIndex = reader.Where(a => a.Codec.AVCodecContext.codec_type == FFmpeg.AutoGen.AVMediaType.AVMEDIA_TYPE_VIDEO).First().Index;
            reader.Seek(position, videoStreamIndex);
            foreach (MediaPacket packet in reader.ReadPacket())
            {
                foreach (MediaFrame frame in reader[videoStreamIndex].ReadFrame(packet))
                    if (frame.IsVideoFrame)
                        return (frame as VideoFrame).ToBitmap();
            }
            return null;
        }
        /// <summary>
        /// Picks the deinterlacing or the plain extraction path from _deInterlace on every call.
        /// </summary>
        Bitmap getReaderFrame(MediaReader reader, TimeSpan position)
        {
            if (_deInterlace)
            {
                return extractReaderFrameDeinterlaced(reader, position);
            }
            else
            {
                return extractReaderFrame(reader, position);
            }



        }

        /// <summary>
        /// Returns one cFrame for each requested position. position is either "(N)" for N evenly
        /// spaced frames, or a list of percentages and hh:mm:ss times separated by ';' or ','. Any
        /// exception ends the run with its message in error and returns the array as filled so far,
        /// which is null if the failure came before the array was made. Cancellation also returns
        /// the partial array, and blankDetectionMode None turns the blank search off.
        /// </summary>
        public cFrame[] GetFramesArrayFFmpeg(string videoFilePath, string position, ref string error, LogMessageHandler logger, CancellationToken cancellationToken, eBlankFrameDetectionModes blankDetectionMode = eBlankFrameDetectionModes.None)
        {
            cFrame[] frames = null;

            try
            {
                // Clears a pause left over from an earlier run so this one does not start stalled.
                ThreadPaused = false;
                // A file that cannot be opened leaves no earlier file's facts behind.
                LastVideoInfo = new cVideoInfo();

                Size frameSize = Size.Empty;

                if (ProgressChanged != null)
                {
                    RaiseProgressChanged(videoFilePath, "Opening stream", 0, 0, 0, 0);
                }

                using (MediaReader reader = new MediaReader(videoFilePath, null, null))
                {
                    // Filled the same way as GetVideoInfoFFmpeg, from the reader that stays open
                    // for extraction.
                    LastVideoInfo = new cVideoInfo()
                    {
                        AudioCodec = reader.AudioCodecName,
                        AudioKbps = reader.AudioBitRate > 0 ? reader.AudioBitRate / 1024 : 0,
                        Duration = reader.Duration.TotalSeconds,
                        File = videoFilePath,
                        FileSize = new FileInfo(videoFilePath).Length,
                        FrameRate = reader.FrameRate,
                        FrameSize = reader.Size,
                        VideoCodec = reader.VideoCodecName,
                        VideoKbps = reader.VideoBitRate > 0 ? reader.VideoBitRate / 1024 : 0,
                    };

                    if (logger != null)
                        logger(string.Format("FFMPEG Extracting frames for '{0}' | {1} x {2} | {3}.", videoFilePath, LastVideoInfo.FrameSize.Width,
                            LastVideoInfo.FrameSize.Height, ConvBytes(LastVideoInfo.FileSize)));

                    TimeSpan duration = reader.Duration;
                    sTime[] stime = null;
                    string pos = "";
                    string err = "";

                    // A position such as "(3)" has '(' before ')', which selects the even-spacing
                    // branch. With no parentheses both indexes are -1 and the string is used as a
                    // list.
                    int idx1 = position.Trim().IndexOf("(");
                    int idx2 = position.Trim().IndexOf(")");

                    //break into x pieces
                    if (idx1 < idx2)
                    {
                        string tmp = position.Trim().Substring(idx1 + 1, idx2 - idx1 - 1).Replace(" ", "");

                        int times = 0;
                        float pct = 0;
                        if (int.TryParse(tmp, out times))
                        {
                            // A count below 1 becomes 1, so "(0)" yields one frame at 50%.
                            if (times < 1) times = 1;
                            stime = new sTime[times];
                            // Spacing leaves equal gaps at both ends: N=3 gives pct 25 and
                            // positions 25%, 50% and 75%, each millisecond being floor(duration ms
                            // / 100 * 25 * x).
                            pct = 100.0F / (times + 1);
                            for (float x = 1; x < times + 1; x++)
                            {
                                // The number is formatted in the current culture, so a decimal
                                // comma is turned into a point before the split below, which
                                // treats ',' as a separator.
                                pos += (pct * x).ToString("0.00").Replace(",", ".") + "%" + (x < times ? ";" : "");
                                stime[(int)x - 1].millisecond = (int)Math.Floor(duration.TotalMilliseconds / 100 * (pct * x));
                            }
                        }
                    }
                    else
                    {
                        pos = position;
                    }

                    // ';' and ',' both separate positions.
                    pos = pos.Replace(";", "|").Replace(",", "|");

                    string[] posArr = pos.Split('|');
                    // In the "(N)" branch posArr has exactly N entries, matching stime; a plain
                    // position list gets one entry a position here.
                    if (stime == null) stime = new sTime[posArr.Length];
                    for (int x = 0; x < posArr.Length; x++)
                    {
                        // A bare number counts as a percentage, so "30" becomes "30%".
                        if (posArr[x].IndexOf("%") == -1 && posArr[x].IndexOf(":") == -1) posArr[x] += "%";
                        stime[x].orgTime = posArr[x];
                        stime[x].time = posArr[x];
                    }

                    // Without a known duration, percentages cannot be converted, so positions stay
                    // as written.
                    if (LastVideoInfo.Duration > 0)
                    {
                        for (int x = 0; x < stime.Length; x++)
                        {
                            // Percentages become hh:mm:ss strings through convertPctToTime; times
                            // already written as hh:mm:ss are kept.
                            if (stime[x].orgTime.IndexOf("%") > -1)
                            {
                                stime[x].orgTime = convertPctToTime(stime[x].orgTime, TimeSpan.FromSeconds(LastVideoInfo.Duration));
                                stime[x].time = stime[x].orgTime;
                            }
                            else
                            {
                                stime[x].time = stime[x].orgTime;
                            }
                            // Listed positions have no millisecond yet: they are sought at the
                            // time they name.
                            if (stime[x].millisecond == 0) stime[x].millisecond = (int)TimeSpan.Parse(stime[x].time).TotalMilliseconds;
                        }
                    }

                    frames = new cFrame[stime.Length];

                    // Start time for the frames-per-second figure reported with progress and
                    // frames.
                    DateTime extractionStart = DateTime.Now;

                    for (int i = 0; i < frames.Length; i++)
                    {
                        // Waits while paused, checking cancellation every ThreadPauseDelay. A
                        // cancel returns the frames gathered so far and leaves later entries null.
                        while (ThreadPaused)
                        {
                            if (cancellationToken.IsCancellationRequested)
                            {
                                return frames;
                            }

                            Thread.Sleep(ThreadPauseDelay);
                        }

                        // Checked again after a pause ends, so a cancel made while running stops
                        // before the next seek.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            return frames;
                        }

                        //make a very bad time copy to report it if there is a bad frame time
                        frames[i] = new cFrame(null, new sTime(), 0, 0, 0, 0, new TimeSpan());

                        // Progress counts this frame: with 4 positions, the second frame (i = 1)
                        // reports 50%.
                        float tmpPct = (100.0F / frames.Length) * (i + 1);
                        float tmpFps;
                        TimeSpan elapsed = (DateTime.Now - extractionStart);
                        // Frames started divided by elapsed seconds. On the first frame elapsed
                        // can be close to zero, giving a very large or infinite float rather than
                        // an exception.
                        tmpFps = (float)((i + 1) / elapsed.TotalSeconds);

                        if (ProgressChanged != null)
                        {
                            RaiseProgressChanged(videoFilePath, "Extracting frame", i + 1, frames.Length, tmpFps, tmpPct);
                        }

                        // A position at or past the reader's duration is not sought. Instead it
                        // sets err, which the check below turns into an exception that ends the
                        // run.
                        if (stime[i].Duration < reader.Duration)
                        {
                            try
                            {
                                frames[i].Bmp = getReaderFrame(reader, stime[i].Duration);
                            }
                            catch (Exception ex)
                            {
                                // Decoder errors are rethrown with a prefix and reach error
                                // through the outer catch, ending the whole run.
                                throw new Exception("FFMPEG::ReadVideoFrame() Error:" + ex.Message);
                            }
                        }
                        else
                        {
                            err = "Seek overflow. Unable to extract frame (time-base may be corrupted)";
                        }

                        // A missing bitmap or a set err throws, ending the run with that message
                        // in error; an empty err is replaced by a generic one.
                        if (frames[i].Bmp == null || !string.IsNullOrEmpty(err))
                        {
                            if (string.IsNullOrWhiteSpace(err))
                            {
                                err = "Uknown error extracting video frames.";
                            }
                            throw new Exception(err);
                        }

                        if (frames[i] != null && frames[i].Bmp == null && err.Length > 0)
                        {
                            error += "Frame " + (i + 1).ToString() + ":" + err + Environment.NewLine;

                            //draw on a black pic the error

                            if (frames[0].Bmp != null && i != 0)
                            {
                                frames[i].Bmp = new Bitmap(frames[0].Width, frames[0].Height);
                            }
                            else
                            {
                                frames[i].Bmp = new Bitmap(240, 240);
                            }

                            using (Graphics g = Graphics.FromImage(frames[i].Bmp))
                            {
                                g.Clear(Color.Black);
                                g.DrawString(err, new Font("Arial", 10), Brushes.White, new PointF(2, 2));
                            }
                        }

                        if (frames[i].Bmp != null)
                        {
                            if (i == 0)
                            {
                                // The first decoded bitmap's size replaces the stream's reported
                                // frame size in LastVideoInfo.
                                LastVideoInfo.FrameSize = new Size(frames[i].Bmp.Width, frames[i].Bmp.Height);
                            }

                            //try get the position of a valid frame
                            //not succesful then keep got next position until succesfull

                            bool searchForward = true;
                            double Diff;

                            //check is blank
                            while (!cancellationToken.IsCancellationRequested && frames[i].Bmp != null && blankDetectionMode != eBlankFrameDetectionModes.None && frames[i].Bmp.IsBlank(out Diff, blankDetectionMode))
                            {
                                // Same pause handling as at the start of the frame, applied
                                // between search steps.
                                while (ThreadPaused)
                                {
                                    if (cancellationToken.IsCancellationRequested)
                                    {
                                        return frames;
                                    }

                                    Thread.Sleep(ThreadPauseDelay);
                                }

                                if (cancellationToken.IsCancellationRequested)
                                {
                                    return frames;
                                }

                                // Positions written as hh:mm:ss step by a share of the duration;
                                // positions still written as percentages step by one point.
                                if (stime[i].time.IndexOf(":") > -1)
                                {
                                    //perform search for time (blank frames)

                                    string[] vals = stime[i].time.Split(':');
                                    // Expects exactly hours, minutes and seconds; any other shape
                                    // makes the indexing or int.Parse throw and ends the run.
                                    TimeSpan ts = new TimeSpan(int.Parse(vals[0]), int.Parse(vals[1]), int.Parse(vals[2]));

                                    // The search starts forward and turns backward once ts reaches
                                    // the duration. A backward search stops at one second or less.
                                    if (searchForward)
                                    {
                                        //going down
                                        if (ts.TotalSeconds >= LastVideoInfo.Duration)
                                        {
                                            searchForward = false;
                                        }
                                    }
                                    else if (ts.TotalSeconds <= 1)
                                    {
                                        break;
                                    }

                                    //calculate the search seconds steps
                                    double DurPct = LastVideoInfo.Duration / 100 * blankPctSearch;
                                    if (DurPct < 1) DurPct = 1;

                                    //Shift a little to manage the vrious cases
                                    //If still identifies a black screen, then it is really a dark scene
                                    if (searchForward)
                                    {
                                        //going down from the beginning
                                        ts = ts.Add(TimeSpan.FromSeconds(DurPct));
                                        // A forward step past the end is undone and the search
                                        // turns backward. For example, at 580 of 600 seconds with
                                        // 30-second steps, this pass decodes 580 again and the
                                        // next pass moves to 550.
                                        if (ts.TotalSeconds >= LastVideoInfo.Duration)
                                        {
                                            searchForward = false;
                                            ts = ts.Subtract(TimeSpan.FromSeconds(DurPct));
                                        }
                                    }
                                    else
                                    {
                                        ts = ts.Subtract(TimeSpan.FromSeconds(DurPct));//up
                                    }

                                    // A backward step below zero ends the search, keeping the
                                    // current blank frame.
                                    if (ts.TotalSeconds < 0)
                                    {
                                        break;
                                    }

                                    // Both the text time and millisecond are rewritten for the new
                                    // position.
                                    stime[i].time = ts.Hours.ToString("00") + ":" + ts.Minutes.ToString("00") + ":" + ts.Seconds.ToString("00");
                                    stime[i].millisecond = (int)ts.TotalMilliseconds;
                                }
                                else
                                {
                                    //perform search for pct (blank frames)

                                    int pct = int.Parse(stime[i].time.Replace("%", "").Trim());
                                    pct += 1;

                                    if (pct > 100) break;

                                    stime[i].time = pct + "%";
                                }

                                //get data

                                if (frames[i].Bmp != null)
                                {
                                    // Reports the still-blank frame with seeking true so
                                    // subscribers can show the search in progress.
                                    frames[i].FrameNumber = i + 1;
                                    frames[i].Height = frames[i].Bmp.Height;
                                    frames[i].Time = stime[i];
                                    frames[i].TotalFrames = frames.Length;
                                    frames[i].VideoDuration = TimeSpan.FromSeconds(LastVideoInfo.Duration);
                                    frames[i].Width = frames[i].Bmp.Width;

                                    if (NewFrame != null)
                                    {
                                        RaiseNewFrame(frames[i], videoFilePath, "Seeking new frame (blank detected) (" + stime[i].time + ")", tmpFps, tmpPct, true, false);
                                    }
                                }
                                else
                                {
                                    if (frames[0] != null)
                                    {
                                        frames[i].Bmp = new Bitmap(frames[0].Width, frames[0].Height);
                                    }
                                    else
                                    {
                                        frames[i].Bmp = new Bitmap(100, 100);
                                    }

                                    using (Graphics g = Graphics.FromImage(frames[i].Bmp))
                                    {
                                        g.Clear(Color.Black);
                                    }

                                    frames[i].FrameNumber = i + 1;
                                    frames[i].Height = frames[i].Bmp.Height;
                                    frames[i].Time = stime[i];
                                    frames[i].TotalFrames = frames.Length;
                                    frames[i].VideoDuration = TimeSpan.FromSeconds(LastVideoInfo.Duration);
                                    frames[i].Width = frames[i].Bmp.Width;

                                    if (NewFrame != null)
                                    {
                                        RaiseNewFrame(frames[i], videoFilePath, "Seeking new frame (blank detected)", tmpFps, tmpPct, true, true);
                                    }
                                }

                                //position at new time
                                try
                                {
                                    // If this throws the whole extraction stops, keeping the blank
                                    // frame; the next loop pass checks the new frame for blankness.
                                    Bitmap blank = frames[i].Bmp;
                                    // The new frame replaces the blank one before the old bitmap
                                    // is disposed. If no frame is decoded, Bmp becomes null, which
                                    // ends the search and leads to the black placeholder below.
                                    frames[i].Bmp = getReaderFrame(reader, stime[i].Duration);
                                    blank.Dispose();

                                }
                                catch (Exception ex)
                                {
                                    throw new Exception("FFMPEG::ReadVideoFrame() Error:" + ex.Message);

                                }
                            }
                        }

                        //final

                        if (frames[i].Bmp != null)
                        {
                            // Fills in the frame's number, size, time, total and video duration,
                            // then delivers it with seeking and badFrame false.
                            frames[i].FrameNumber = i + 1;
                            frames[i].Height = frames[i].Bmp.Height;
                            frames[i].Time = stime[i];
                            frames[i].TotalFrames = frames.Length;
                            frames[i].VideoDuration = TimeSpan.FromSeconds(LastVideoInfo.Duration);
                            frames[i].Width = frames[i].Bmp.Width;

                            if (NewFrame != null)
                            {
                                RaiseNewFrame(frames[i], videoFilePath, "Frame " + (i + 1).ToString(), tmpFps, tmpPct, false, false);
                            }
                        }
                        else
                        {
                            // No bitmap remained after the blank search, so the time text is
                            // cleared. A black placeholder, sized like frames[0] or 100 by 100
                            // when frames[0] is null, is then delivered with badFrame true.
                            stime[i].time = "";

                            if (frames[0] != null)
                            {
                                frames[i].Bmp = new Bitmap(frames[0].Width, frames[0].Height);
                            }
                            else
                            {
                                frames[i].Bmp = new Bitmap(100, 100);
                            }

                            using (Graphics g = Graphics.FromImage(frames[i].Bmp))
                            {
                                g.Clear(Color.Black);
                            }

                            frames[i].FrameNumber = i + 1;
                            frames[i].Height = frames[i].Bmp.Height;
                            frames[i].Time = stime[i];
                            frames[i].TotalFrames = frames.Length;
                            frames[i].VideoDuration = TimeSpan.FromSeconds(LastVideoInfo.Duration);
                            frames[i].Width = frames[i].Bmp.Width;

                            //raise new frame from this thread

                            if (NewFrame != null)
                            {
                                RaiseNewFrame(frames[i], videoFilePath, "Frame " + (i + 1).ToString(), tmpFps, tmpPct, false, true);
                            }
                        }
                    }

                    // Every position has been processed, and each entry holds either a decoded
                    // bitmap or a black placeholder.
                    return frames;
                }
            }
            catch (Exception ex)
            {
                // The message replaces whatever the caller's error held. frames keeps the entries
                // finished before the failure, and the entries after the failing one stay null.
                error = ex.Message;
                return frames;
            }
        }


        #endregion
    }
}
