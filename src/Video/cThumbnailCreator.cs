/*
 * Builds contact sheets from video files: it pulls a grid of frames through cFrameExtractor and
 * draws them with GDI+ onto one Bitmap. The sheet can have a file-info header, background and
 * overlay images, shadows, borders, timestamps and overlay text. A batch run starts in
 * GenerateThumbnails, which loads the queue and calls Start; Start runs CreateThumbnails on a pool
 * thread. CreateThumbnails dequeues each file, and GenerateThumbnail(file, ...) gets frames from
 * GenerateThumbnailFrames and passes them to the rendering overload. Each result goes out through
 * events whose Raise helpers marshal every subscriber to its own thread when needed. The
 * caller-side Pause, Continue and Stop share RunState and the CancellationTokenSource with the
 * worker loop.
 */
using System;
using FFmpeg.AutoGen;
using System.Drawing;
using System.IO;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using CALVOBEX.Graphic;
using CALVOBEX.Imageing;

namespace CALVOBEX.Video
{
    /// <summary>
    /// An instance keeps one cFrameExtractor for its whole life and runs at most one batch at a
    /// time, because GenerateThumbnails returns at once unless the state is Stopped.
    /// </summary>
    public class cThumbnailCreator
    {
        /// <summary>
        /// The parameter list matches the extractor's NewFrame callback, so Fx_NewFrame can forward
        /// each frame unchanged with this instance as Sender.
        /// </summary>
        public delegate void FrameDelegate(object Sender, cFrame frame, string file, string status, float fps, float pct, bool seeking, bool badFrame);
        /// <summary>
        /// In a batch run, index is the 1-based position of the file in the run, max is the queue
        /// count taken when the queue was set, pct and fps are the progress figures computed before
        /// the file was processed, and elapsed is the stopwatch time spent rendering that one file.
        /// </summary>
        public delegate void ThumbnailDelegate(object Sender, Bitmap Thumbnail, cThumbnailFile file, int index, int max, float pct, float fps, TimeSpan elapsed);
        public delegate void CompleteDelegate(object Sender);
        public delegate void CompleteExtractingFramesDelegate(object Sender, cVideoInfo VideoInfo);
        public delegate void ErrorDelegate(object Sender, cThumbnailFile file, Exception exception);
        public delegate void StateChangedDelegate(object Sender, RunStates State);
        public delegate void VideoFileBeginProcessDelegate(object Sender, cThumbnailFile file);
        public delegate void OnBeforeProcessingFileDelegate(object Sender, cThumbnailFile file, int index, int max, float pct, float fps);
        /// <summary>
        /// The State setter and Completed are the only places that change the state; the setter
        /// also copies Paused and Running into the extractor's ThreadPaused flag.
        /// </summary>
        public enum RunStates : int
        {
            Stopped = 0,
            Paused = 1,
            Running = 2
        }
        /// <summary>
        /// Created lazily by the first GenerateThumbnailFrames call and reused for every later file
        /// and run, so its NewFrame subscription is made only once.
        /// </summary>
        private cFrameExtractor frameExtractor;
        private RunStates RunState = RunStates.Stopped;

        /// <summary>
        /// The number of files in the queue at the moment it was assigned. It is the denominator
        /// for progress and the max passed to handlers, so files enqueued later push pct past 100.
        /// </summary>
        private int _queueStartCount;
        /// <summary>
        /// Every dequeued file is appended here, and the last entry is what CurrentFile returns. A
        /// file is appended before the cancellation check, so the file dequeued just as Stop is
        /// requested also appears in the list.
        /// </summary>
        private List<cThumbnailFile> _processedFiles;
        private ConcurrentQueue<cThumbnailFile> _queue;
        /// <summary>
        /// Read only when the extractor is first created; after that, GenerateThumbnails writes the
        /// flag straight into the extractor.
        /// </summary>
        private bool _deInterlace;

        /// <summary>
        /// When set, the renderer draws dashed outlines around the info text areas and coloured
        /// metric lines for each info row.
        /// </summary>
        public bool ShowDebugInfo { get; set; }
        public LogMessageHandler Logger { get; set; }

        public cThumbnailCreator()
        {
            this.BlankDetectionMode = eBlankFrameDetectionModes.None;
            this.LayoutOptions = new cThumbnailLayout();
        }
        public cThumbnailCreator(eBlankFrameDetectionModes blankDetectionMode, cThumbnailLayout layout)
        {
            this.BlankDetectionMode = blankDetectionMode;
            this.LayoutOptions = layout;
        }
        /// <summary>
        /// Assigning through the Queue property runs SetQueue, which records the start count and
        /// creates an empty processed list before any run begins.
        /// </summary>
        public cThumbnailCreator(eBlankFrameDetectionModes blankDetectionMode, List<cThumbnailFile> files, cThumbnailLayout layout)
        {
            this.BlankDetectionMode = blankDetectionMode;
            this.LayoutOptions = layout;
            this.Queue = new ConcurrentQueue<cThumbnailFile>(files);
        }
        public event FrameDelegate OnNewFrame;
        public event ThumbnailDelegate OnNewThumbnail;
        public event OnBeforeProcessingFileDelegate OnBeforeProcessingFile;
        public event StateChangedDelegate OnStateChanged;
        public event CompleteDelegate OnComplete;
        public event ErrorDelegate OnError;
        public event VideoFileBeginProcessDelegate OnVideoFileBeginProcess;
        public event CompleteExtractingFramesDelegate OnCompleteExtractingFrames;

        /// <summary>
        /// Walks the invocation list one subscriber at a time so that each can be marshalled on its
        /// own. A subscriber whose target is an ISynchronizeInvoke on another thread, such as a
        /// WinForms control, goes through Invoke, which blocks the calling thread until the handler
        /// returns. The others run inline. The empty catch keeps one failing subscriber from
        /// stopping the rest or from breaking the worker loop; the other Raise methods follow the
        /// same shape.
        /// </summary>
        private void RaiseOnBeforeProcessingFile(cThumbnailFile file, int index, int max, float pct, float fps)
        {
            // Copying the event into a local first means a subscriber that unsubscribes between
            // the null check and the loop cannot cause a null delegate call.
            OnBeforeProcessingFileDelegate handler = OnBeforeProcessingFile;
            if (handler != null)
            {
                foreach (OnBeforeProcessingFileDelegate deleg in handler.GetInvocationList())
                {
                    ISynchronizeInvoke target = deleg.Target as ISynchronizeInvoke;
                    try
                    {
                        if (target != null && target.InvokeRequired)
                        {
                            target.Invoke(deleg, new object[] { this, file, index, max, pct, fps });
                        }
                        else
                        {
                            deleg(this, file, index, max, pct, fps);
                        }
                    }
                    catch { }
                }
            }
        }
        /// <summary>
        /// Raised once per finished file. Nothing is delivered once the run has stopped; a sheet
        /// completed during a pause is still delivered.
        /// </summary>
        private void RaiseOnNewThumbnail(Bitmap Thumbnail, cThumbnailFile file, int index, int max, float pct, float fps, TimeSpan elapsed)
        {
            if (State == RunStates.Stopped) return;

            ThumbnailDelegate handler = OnNewThumbnail;
            if (handler != null)
            {
                foreach (ThumbnailDelegate deleg in handler.GetInvocationList())
                {
                    ISynchronizeInvoke target = deleg.Target as ISynchronizeInvoke;
                    try
                    {
                        if (target != null && target.InvokeRequired)
                        {
                            target.Invoke(deleg, new object[] { this, Thumbnail, file, index, max, pct, fps, elapsed });
                        }
                        else
                        {
                            deleg(this, Thumbnail, file, index, max, pct, fps, elapsed);
                        }
                    }
                    catch { }
                }
                // The file and the bitmap are disposed as soon as the last subscriber returns, so
                // a handler that keeps the sheet must copy it. Disposal happens only when there is
                // at least one subscriber; with none, nothing is disposed here.
                if (file != null)
                    file.Dispose();
                if (Thumbnail != null)
                    Thumbnail.Dispose();
            }
        }

        /// <summary>
        /// Called from Fx_NewFrame on whatever thread the extractor uses. Through Invoke, each
        /// frame waits for the UI handler before extraction goes on.
        /// </summary>
        private void RaiseOnNewFrame(cFrame frame, string file, string status, float fps, float pct, bool seeking, bool badFrame)
        {
            FrameDelegate handler = OnNewFrame;
            if (handler != null)
            {
                foreach (FrameDelegate deleg in handler.GetInvocationList())
                {
                    ISynchronizeInvoke target = deleg.Target as ISynchronizeInvoke;
                    try
                    {
                        if (target != null && target.InvokeRequired)
                        {
                            target.Invoke(deleg, new object[] { this, frame, file, status, fps, pct, seeking, badFrame });
                        }
                        else
                        {
                            deleg(this, frame, file, status, fps, pct, seeking, badFrame);
                        }
                    }
                    catch { }
                }
            }
        }
        /// <summary>
        /// The parameter State hides the property in this method, so the guard tests the value
        /// passed in: Running is delivered, and any other value returns without calling
        /// subscribers.
        /// </summary>
        private void RaiseOnStateChanged(RunStates State)
        {
            if (State != RunStates.Running) return;

            StateChangedDelegate handler = OnStateChanged;
            if (handler != null)
            {
                foreach (StateChangedDelegate deleg in handler.GetInvocationList())
                {
                    ISynchronizeInvoke target = deleg.Target as ISynchronizeInvoke;
                    try
                    {
                        if (target != null && target.InvokeRequired)
                        {
                            target.Invoke(deleg, new object[] { this, State });
                        }
                        else
                        {
                            deleg(this, State);
                        }
                    }
                    catch { }
                }
            }
        }
        /// <summary>
        /// Uses the same per-subscriber marshalling as the other Raise helpers.
        /// </summary>
        private void RaiseOnComplete()
        {
            CompleteDelegate handler = OnComplete;
            if (handler != null)
            {
                foreach (CompleteDelegate deleg in handler.GetInvocationList())
                {
                    ISynchronizeInvoke target = deleg.Target as ISynchronizeInvoke;
                    try
                    {
                        if (target != null && target.InvokeRequired)
                        {
                            target.Invoke(deleg, new object[] { this });
                        }
                        else
                        {
                            deleg(this);
                        }
                    }
                    catch { }
                }
            }
        }
        /// <summary>
        /// Called from the finally block of GenerateThumbnailFrames, so subscribers get it whether
        /// extraction succeeded, reported an error string or threw.
        /// </summary>
        private void RaiseOnCompleteExtractingFrames(cVideoInfo VideoInfo)
        {
            CompleteExtractingFramesDelegate handler = OnCompleteExtractingFrames;
            if (handler != null)
            {
                foreach (CompleteExtractingFramesDelegate deleg in handler.GetInvocationList())
                {
                    ISynchronizeInvoke target = deleg.Target as ISynchronizeInvoke;
                    try
                    {
                        if (target != null && target.InvokeRequired)
                        {
                            target.Invoke(deleg, new object[] { this, VideoInfo });
                        }
                        else
                        {
                            deleg(this, VideoInfo);
                        }
                    }
                    catch { }
                }
            }
        }        
        /// <summary>
        /// CreateThumbnails calls this with either the render error text wrapped in a new Exception
        /// or the exception it caught; file can be null when CurrentFile is.
        /// </summary>
        private void RaiseOnError(cThumbnailFile file, Exception exception)
        {
            ErrorDelegate handler = OnError;
            if (handler != null)
            {
                foreach (ErrorDelegate deleg in handler.GetInvocationList())
                {
                    ISynchronizeInvoke target = deleg.Target as ISynchronizeInvoke;
                    try
                    {
                        if (target != null && target.InvokeRequired)
                        {
                            target.Invoke(deleg, new object[] { this, file, exception });
                        }
                        else
                        {
                            deleg(this, file, exception);
                        }
                    }
                    catch { }
                }
            }
        }
        /// <summary>
        /// Here State is the property, so the event fires only during a batch run; calling
        /// GenerateThumbnail directly while stopped or paused raises nothing.
        /// </summary>
        private void RaiseOnVideoFileBeginProcess(cThumbnailFile file)
        {
            if (State != RunStates.Running) return;

            VideoFileBeginProcessDelegate handler = OnVideoFileBeginProcess;
            if (handler != null)
            {
                foreach (VideoFileBeginProcessDelegate deleg in handler.GetInvocationList())
                {
                    ISynchronizeInvoke target = deleg.Target as ISynchronizeInvoke;
                    try
                    {
                        if (target != null && target.InvokeRequired)
                        {
                            target.Invoke(deleg, new object[] { this, file });
                        }
                        else
                        {
                            deleg(this, file);
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// The setter stores the value before forwarding it. Setting Stopped leaves the extractor's
        /// ThreadPaused flag as it was.
        /// </summary>
        public RunStates State
        {
            get { return RunState; }
            set 
            { 
                RunState = value; 
                switch(value)
                {
                    case RunStates.Paused:
                        if (frameExtractor != null) frameExtractor.ThreadPaused = true;
                        break;
                    case RunStates.Running:
                        if (frameExtractor != null) frameExtractor.ThreadPaused = false;
                        break;
                }
            }
        }
        public cThumbnailLayout LayoutOptions { get; set; }
        public eBlankFrameDetectionModes BlankDetectionMode { get; set; }
        /// <summary>
        /// The file most recently dequeued by the worker, or null before the first dequeue or when
        /// no queue was ever set.
        /// </summary>
        public cThumbnailFile CurrentFile { get { if (_processedFiles != null && _processedFiles.Count > 0) return _processedFiles.Last(); return null; } }
        public int QueueStartCount { get { return _queueStartCount; } }
        public List<cThumbnailFile> ProcessedFiles { get { return _processedFiles; } }
        /// <summary>
        /// Assigning a queue resets the start count and the processed list, so assigning during a
        /// run changes the progress figures the worker reports.
        /// </summary>
        public ConcurrentQueue<cThumbnailFile> Queue
        {
            get { return _queue; }
            set { SetQueue(value); }
        }
        /// <summary>
        /// _queue.Count is read at once, so a null queue throws here.
        /// </summary>
        private void SetQueue(ConcurrentQueue<cThumbnailFile> queue)
        {
            _queue = queue;
            _queueStartCount = _queue.Count;
            _processedFiles = new List<cThumbnailFile>();
        }
        /// <summary>
        /// Both are cleared by Start at the beginning of each run. HasErrors is set only on the
        /// extraction-error path of GenerateThumbnailFrames, not when rendering fails.
        /// </summary>
        public string Error { get; private set; }
        public bool HasErrors { get; private set; }

        /// <summary>
        /// These shortcuts fill in the instance's BlankDetectionMode and LayoutOptions and run
        /// without needing a batch run.
        /// </summary>
        public Bitmap GenerateThumbnail(cThumbnailFile file, ref string err)
        {
            return GenerateThumbnail(file, this.BlankDetectionMode, this.LayoutOptions, ref err);
        }
        public Bitmap GenerateThumbnail(cThumbnailFile file, out cFrame[] ExtractedFrames, ref string err)
        {
            return GenerateThumbnail(file, this.BlankDetectionMode, this.LayoutOptions, out ExtractedFrames, ref err);
        }      
        public void GenerateThumbnails(bool deInterlace)
        {
            GenerateThumbnails(this.Queue, deInterlace);
        }
        /// <summary>
        /// Throws on a null or empty queue instead of starting a run that does nothing. The
        /// extractor is created once, by the first file, and then reused; later calls only update
        /// its deinterlace flag, so the NewFrame handler is attached only once.
        /// </summary>
        public void GenerateThumbnails(ConcurrentQueue<cThumbnailFile> queue, bool deInterlace)
        {
            // A call while a run is active returns at once and leaves that run's queue alone.
            if (State != RunStates.Stopped)
                return;
            // The flag is stored before the queue check, so it is kept even when the call then
            // throws.
            _deInterlace = deInterlace;
            if (queue==null || queue.Count == 0)
                throw new System.Exception("Queue not initialized.");
            SetQueue(queue);
            _processedFiles = new List<cThumbnailFile>();
            if (frameExtractor != null)
            {
                // The existing extractor is updated in place, because _deInterlace alone is read
                // only at creation.
                frameExtractor.DeInterlace = deInterlace;
            }
            // Start returns to this method at its first await, so GenerateThumbnails comes back
            // while the run goes on in the background; the end of the run is signalled by
            // OnComplete.
            this.Start();
            return;
        }
        /// <summary>
        /// Re-raises each extractor frame through the marshalled OnNewFrame event, with this
        /// instance as Sender.
        /// </summary>
        private void Fx_NewFrame(cFrame frame, string file, string status, float fps, float pct, bool seeking,bool badFrame)
        {
            RaiseOnNewFrame(frame, file, status, fps, pct, seeking, badFrame);
        }
        public cFrame[] GenerateThumbnailFrames(cThumbnailFile file, out cVideoInfo VideoInfo, ref string Error)
        {
            return GenerateThumbnailFrames(file, BlankDetectionMode, LayoutOptions, out VideoInfo, ref Error, Logger);
        }
        /// <summary>
        /// Extracts Columns × Rows frames for one file. It records partial failures on the file and
        /// on this instance and returns whatever frame array the extractor produced, which can hold
        /// null entries or itself be null.
        /// </summary>
        public cFrame[] GenerateThumbnailFrames(cThumbnailFile file, eBlankFrameDetectionModes blankDetectionMode, cThumbnailLayout Layout, out cVideoInfo VideoInfo,  ref string Error, LogMessageHandler logger)
        {
            string Err = "";
            cFrame[] Frames = null;

            VideoInfo = new cVideoInfo();
            try
            {
                // For example, a 4 × 3 layout asks for 12 frames, passed to the extractor as the
                // string "(12)".
                int FrameCount = Layout.Columns * Layout.Rows;

                RaiseOnVideoFileBeginProcess(file);
                if (frameExtractor == null)
                {
                    frameExtractor = new cFrameExtractor(_deInterlace);
                    frameExtractor.NewFrame += new cFrameExtractor.FrameUpdateDelegate(Fx_NewFrame);
                }
                // When no batch run has created a token source, CancellationToken.None is used, so
                // direct calls cannot be cancelled by Stop.
                Frames = frameExtractor.GetFramesArrayFFmpeg(file.InputFilePath, "(" + FrameCount.ToString() + ")", ref Err, logger, cancellationTokenSource?.Token ?? CancellationToken.None, blankDetectionMode);

                // The info of the file just read is taken from the extractor, and the frame array
                // is attached to it so OnCompleteExtractingFrames subscribers get both.
                VideoInfo = frameExtractor.LastVideoInfo;
                VideoInfo.Frames = Frames;

                // A non-empty Err means extraction reported a problem even if it returned frames;
                // the file is flagged but the frames are still returned to the caller.
                if (Err.Length > 0)
                {
                    if (Frames != null)
                    {
                        // Null entries count as bad frames. For example, 12 requested with 3 null
                        // gives GoodFrames 9, BadFrames 3 and the suffix "(Only 9 / 12 frames
                        // could be extracted)".
                        file.GoodFrames = Frames.Count(a => a != null);
                        file.BadFrames = Frames.Count(a => a == null);
                        if (file.GoodFrames > 0)
                            Err += " (Only " + file.GoodFrames.ToString() + " / " + Frames.Length.ToString() + " frames could be extracted)";
                        else
                            Err += " (All frames were skipped)";
                    }

                    // The parameter named Error hides the property in this method, so this.Error
                    // writes the instance property while the bare Error writes the caller's ref
                    // string.
                    this.Error = Err;
                    file.Error = Err;
                    file.HasError = true;
                    HasErrors = true;
                    Error = Err;
                }

                return Frames;
            }
            catch (Exception ex)
            {
                // On an exception only the two error strings are set; the file is not flagged and
                // HasErrors is left unchanged.
                Error = ex.Message;
                this.Error = ex.Message;
                return Frames;
            }
            finally
            {
                // If the extractor threw before LastVideoInfo was read, subscribers receive the
                // blank cVideoInfo created at the top.
                RaiseOnCompleteExtractingFrames(VideoInfo);
            }
        }
        private Pen GetDebugPen(Color color, DashStyle style)
        {
            return new Pen(color) { DashStyle = style };
        }
        /// <summary>
        /// err must not be null, since its Length is read. If the input file does not exist,
        /// extraction is skipped, err stays as passed in, and a sheet of empty placeholder cells is
        /// still rendered.
        /// </summary>
        public Bitmap GenerateThumbnail(cThumbnailFile file, eBlankFrameDetectionModes blankDetectionMode, cThumbnailLayout Layout, ref string err)
        {
            cVideoInfo VideoInfo = new cVideoInfo();
            cFrame[] Frames = null;

            if (File.Exists(file.InputFilePath))
            {
                Frames = GenerateThumbnailFrames(file, blankDetectionMode, Layout, out VideoInfo, ref err, Logger);
            }

            // The file gets the same VideoInfo object the sheet is drawn from, so the File path
            // set below for the null-frames case is visible on it too.
            file.VideoInfo = VideoInfo;

            // With an error, the method gives up only when no usable frame came back. With at
            // least one good frame, the sheet is drawn and the missing cells become placeholders.
            if (err.Length > 0)
            {
                if (Frames == null ||
                    Frames.Count(a => a != null) == 0)
                {
                    return null;
                }
                else
                {
                    //Continue processing with empty values.
                }
            }

            // Without frames the extractor supplied no info, so the path is filled in for the
            // {filename} and {filepath} tokens and the File field.
            if (Frames == null)
            {
                VideoInfo.File = file.InputFilePath;
            }

            return GenerateThumbnail(Frames, VideoInfo, Layout, ref err);
        }
        /// <summary>
        /// Unlike the other file overload, any error text returns null even when some frames were
        /// extracted. ExtractedFrames is set only when the sheet is rendered, and file.VideoInfo is
        /// not assigned.
        /// </summary>
        public Bitmap GenerateThumbnail(cThumbnailFile file, eBlankFrameDetectionModes blankDetectionMode, cThumbnailLayout Layout, out cFrame[] ExtractedFrames, ref string err)
        {
            ExtractedFrames = null;
            cVideoInfo VideoInfo = new cVideoInfo();
            cFrame[] Frames = null;

            if (File.Exists(file.InputFilePath))
            {
                Frames = GenerateThumbnailFrames(file, blankDetectionMode, Layout, out VideoInfo, ref err, Logger);
            }

            if (err.Length > 0)
            {
                return null;
            }

            if (Frames == null)
            {
                VideoInfo.File = file.InputFilePath;
            }

            ExtractedFrames = Frames;
            return GenerateThumbnail(Frames, VideoInfo, Layout, ref err);
        }
        /// <summary>
        /// Measures the info header height by running the same row layout as the drawing loop in
        /// GenerateThumbnail without drawing anything. Each row is as tall as the taller of its
        /// padded name and its value, plus a gap from the font metrics. The result is the bottom of
        /// the last row plus both font margins plus one.
        /// </summary>
        private int CalculateFileInfoHeight(Graphics g, List<sFileInfoField> fields, cThumbnailLayout Layout, int tWidth, int pad)
        {

            // The height of 50000 only gives the text room to wrap freely, so the clamping below
            // does not trim rows during measurement.
            Rectangle FileInfoRectangle = new Rectangle(Layout.SheetMargin, Layout.SheetMargin, tWidth - Layout.SheetMargin * 2, 50000);

            Rectangle FileInfoTextRect = new Rectangle(FileInfoRectangle.Left + Layout.SheetFileInfoFont.Margin, FileInfoRectangle.Top + Layout.SheetFileInfoFont.Margin, FileInfoRectangle.Width - Layout.SheetFileInfoFont.Margin * 2 - 1, FileInfoRectangle.Height - Layout.SheetFileInfoFont.Margin * 2 - 1);


            // Calculate Info Height
            int h2 = 0;

            Graphic.FontMetrics fm0 = g.GetFontMetrics(Layout.SheetFileInfoFont.Font);
            Graphic.FontMetrics fm1 = g.GetFontMetrics(Layout.SheetFileInfoValueFont.Font);

            int actualY = 0;
            // With an empty field list the loop never runs and the result is SheetMargin plus
            // three font margins plus one.
            int infoHeight = FileInfoTextRect.Top;
            for (int i=0;i<fields.Count;i++)
            {
                string n = "";
                // Names are padded with the layout's padding character up to pad, the longest name
                // length plus the line padding, which puts the values that follow in a column.
                if (fields[i].name != null && fields[i].name.Length > 0)
                {
                    n = fields[i].name.PadRight(pad, Layout.SheetFileInfoLinePaddingChar);
                }

                SizeF sz0 = SizeF.Empty;
                if (Layout.SheetFileInfoValueFont.Outline)
                {
                    sz0 = g.MeasureStringOutlined(n, Layout.SheetFileInfoFont.Font, FileInfoTextRect.Width, Layout.SheetFileInfoFont.StringFormat, Layout.SheetFileInfoValueFont.OutlineSize);
                }
                else
                {
                    sz0 = g.MeasureString(n, Layout.SheetFileInfoFont.Font, FileInfoTextRect.Width, Layout.SheetFileInfoFont.StringFormat);
                }
                Rectangle rectA = new Rectangle(FileInfoTextRect.Left, actualY, (int)sz0.Width + 1, (int)sz0.Height + 1);
                SizeF sz1 = SizeF.Empty;
                if (Layout.SheetFileInfoValueFont.Outline)
                {
                    // An empty value is measured as "H" so its row keeps the height of one line of
                    // the value font.
                    if (fields[i].value == null || fields[i].value.Length == 0)
                    {
                        sz1 = g.MeasureStringOutlined("H", Layout.SheetFileInfoValueFont.Font, FileInfoTextRect.Width - rectA.Width, Layout.SheetFileInfoFont.StringFormat, Layout.SheetFileInfoValueFont.OutlineSize);
                    }
                    else
                    {
                        sz1 = g.MeasureStringOutlined(fields[i].value, Layout.SheetFileInfoValueFont.Font, FileInfoTextRect.Width - rectA.Width, Layout.SheetFileInfoFont.StringFormat, Layout.SheetFileInfoValueFont.OutlineSize);
                    }
                }
                else
                {
                    if (fields[i].value == null || fields[i].value.Length == 0)
                    {
                        sz1 = g.MeasureString("H", Layout.SheetFileInfoValueFont.Font, FileInfoTextRect.Width - rectA.Width, Layout.SheetFileInfoFont.StringFormat);
                    }
                    else
                    {
                        sz1 = g.MeasureString(fields[i].value, Layout.SheetFileInfoValueFont.Font, FileInfoTextRect.Width - rectA.Width, Layout.SheetFileInfoFont.StringFormat);
                    }
                }

                // The value box starts where the name ends and takes the rest of the line width,
                // so a long value wraps within that width and makes a taller row.
                Rectangle rectB = new Rectangle(rectA.Right, actualY, FileInfoTextRect.Width - rectA.Width, (int)sz1.Height);

                if (rectA.Top + rectA.Height > FileInfoTextRect.Top + FileInfoTextRect.Height)
                {
                    rectA.Height = (FileInfoTextRect.Height) - (rectA.Top);
                }
                if (rectB.Top + rectB.Height > FileInfoTextRect.Top + FileInfoTextRect.Height)
                {
                    rectB.Height = (FileInfoTextRect.Top + FileInfoTextRect.Height) - rectB.Top;
                }

                // The taller of the two boxes sets the row advance. The gap added is that font's
                // Height minus Ascent, and the shorter box is shifted to line up with it; a
                // nameless row is not shifted.
                if (rectB.Height > rectA.Height)
                {
                    h2 = fm1.Height - fm1.Ascent;
                    rectA.Offset(0, fm1.Descent - fm0.Descent);
                    actualY += rectB.Height + h2;
                }
                else
                {
                    h2 = fm0.Height - fm0.Ascent;
                    if (n.Length > 0)
                    {
                        rectB.Offset(0, fm0.Ascent - fm1.Ascent);
                    }
                    actualY += rectA.Height + h2;
                }

                // Only the last row decides the height, taking whichever of its two boxes ends
                // lower, offsets included.
                if (i == fields.Count - 1)
                {
                    if (rectA.Top + rectA.Height > rectB.Top + rectB.Height)
                    {
                        infoHeight = rectA.Top + rectA.Height;
                    }
                    else
                    {
                        infoHeight = rectB.Top + rectB.Height;
                    }
                }
            }

            // Example with equal fonts, so the offsets are zero: two rows 20 high with a gap of 4
            // place the last row from 24 to 44, and a font margin of 5 gives 44 + 10 + 1 = 55.
            return infoHeight + Layout.SheetFileInfoFont.Margin * 2 + 1;
        }
        /// <summary>
        /// Renders the whole sheet in layers: background colour and image, info header, sheet
        /// border, the frame grid in row-major order, the custom text overlay and then the overlay
        /// image. Frame cells are sized from the first frame or from the layout unless the layout
        /// fixes the sheet size, in which case the cells are fitted to it. Any failure returns null
        /// with the message in error.
        /// </summary>
        public Bitmap GenerateThumbnail(cFrame[] frames, cVideoInfo VideoInfo, cThumbnailLayout Layout, ref string error)
        {
            #region Variables

            SolidBrush fileInfoShadowBrush = null;
            SolidBrush fileInfoBackgroundBrush = null;

            SolidBrush fileInfoNameShadowBrush = null;
            SolidBrush fileInfoNameBrush = null;

            SolidBrush fileInfoVariableShadowBrush = null;
            SolidBrush fileInfoVariableBrush = null;

            SolidBrush frameShadowBrush = null;
            SolidBrush frameBackgroundBrush = null;

            SolidBrush frameInfoShadowBrush = null;
            SolidBrush frameInfoBrush = null;

            SolidBrush frameOverlayTextBrush = null;

            Pen fileInfoBorderPen = null;
            Pen fileInfoNameOutlinePen = null;
            Pen fileInfoVariableOutlinePen = null;
            Pen sheetBorderPen = null;

            Pen frameInfoOutlinePen = null;
            Pen frameOverlayTextOutlinePen = null;
            Pen frameBorderPen = null;

            try
            {
                fileInfoShadowBrush = new SolidBrush(Color.FromArgb(Layout.SheetFileInfoShadowOpacity, Layout.SheetFileInfoShadowColor));
                fileInfoBackgroundBrush = new SolidBrush(Layout.SheetFileInfoBackgroundColor);

                fileInfoNameShadowBrush = new SolidBrush(Layout.SheetFileInfoFont.Colors.ShadowColor);
                fileInfoNameBrush = new SolidBrush(Layout.SheetFileInfoFont.Colors.Color);

                fileInfoVariableShadowBrush = new SolidBrush(Layout.SheetFileInfoValueFont.Colors.ShadowColor);
                fileInfoVariableBrush = new SolidBrush(Layout.SheetFileInfoValueFont.Colors.Color);

                frameShadowBrush = new SolidBrush(Color.FromArgb(Layout.FrameShadowOpacity, Layout.FrameShadowColor));
                frameBackgroundBrush = new SolidBrush(Layout.FrameBackgroundColor);

                frameInfoShadowBrush = new SolidBrush(Layout.FrameInfoFont.Colors.ShadowColor);
                frameInfoBrush = new SolidBrush(Layout.FrameInfoFont.Colors.Color);

                frameOverlayTextBrush = new SolidBrush(Layout.FrameOverlayTextFont.Colors.Color);

                fileInfoBorderPen = new Pen(Layout.SheetFileInfoBorderColor, Layout.SheetFileInfoBorderSize);
                fileInfoNameOutlinePen = new Pen(Layout.SheetFileInfoFont.Colors.OutlineColor, Layout.SheetFileInfoFont.OutlineSize);
                fileInfoVariableOutlinePen = new Pen(Layout.SheetFileInfoValueFont.Colors.OutlineColor, Layout.SheetFileInfoValueFont.OutlineSize);
                sheetBorderPen = new Pen(Layout.SheetBorderColor, Layout.SheetBorderSize);

                frameInfoOutlinePen = new Pen(Layout.FrameInfoFont.Colors.OutlineColor, Layout.FrameInfoFont.OutlineSize);
                frameOverlayTextOutlinePen = new Pen(Layout.FrameOverlayTextFont.Colors.OutlineColor, Layout.FrameOverlayTextFont.OutlineSize);
                frameBorderPen = new Pen(Layout.FrameBorderColor, Layout.FrameBorderSize);

                // A sheet size counts as fixed only when both dimensions are positive; otherwise
                // the sheet grows from the cell size.
                bool definedSheetsize = Layout.SheetSize.Width > 0 && Layout.SheetSize.Height > 0;

                int actualY = 0;

                int tWidth = 0;
                int tHeight = 0;

                // These cell sizes and the 4:3 ratio are used when there is no first frame to
                // measure.
                int w = 200;
                int h = 150;
                float aspectRatioF = (float)4 / 3;

                int fileInfoHeight = Layout.SheetShowFileInfo ? Layout.SheetFileInfoHeight : 0;
                int h2 = 0;

                List<sFileInfoField> fileInfoFields = new List<sFileInfoField>();

                #endregion Variables
                if (!definedSheetsize)
                {
                    if (frames != null && frames.Length > 0 && frames[0] != null)
                    {
                        // Only frames[0] is measured, so every cell uses the size and aspect of
                        // the first frame.
                        aspectRatioF = (float)frames[0].Width / frames[0].Height;
                        w = frames[0].Width;
                        h = frames[0].Height;
                    }
                    if (Layout.FrameWidthAuto && Layout.FrameHeightAuto)
                    {
                        if (frames != null && frames.Length > 0 && frames[0] != null && frames[0].Bmp != null)
                        {
                            w = frames[0].Width;
                            h = frames[0].Height;
                        }
                    }
                    else if (Layout.FrameWidthAuto)
                    {
                        // Only the width follows the frame. For example, a 720 × 480 source has an
                        // aspect of 1.5, so FrameHeight 100 gives w = 150.
                        w = (int)(Math.Ceiling(Layout.FrameHeight * aspectRatioF));
                        h = Layout.FrameHeight;
                    }
                    else if (Layout.FrameHeightAuto)
                    {
                        // With the same 1.5 aspect, FrameWidth 300 gives h = 200.
                        h = (int)(Math.Ceiling(Layout.FrameWidth / aspectRatioF));
                        w = Layout.FrameWidth;
                    }
                    else
                    {
                        w = Layout.FrameWidth;
                        h = Layout.FrameHeight;
                    }
                    // This works out to Columns·w + (Columns − 1)·FrameMargin + 2·SheetMargin;
                    // with 4 columns of 320, FrameMargin 10 and SheetMargin 20 that is 1280 + 30 +
                    // 40 = 1350.
                    tWidth = Layout.Columns * w + Layout.FrameMargin + ((Layout.SheetMargin * 2) + (Layout.FrameMargin * (Layout.Columns - 2)));
                    // Each row carries one trailing FrameMargin. Without the header that extra
                    // margin is taken back; with it, the margin separates the header from the
                    // first row. For example, 3 rows of 180, margin 10, sheet margin 20 and no
                    // header give 570 − 10 + 40 = 600.
                    tHeight = (Layout.Rows * (h + Layout.FrameMargin)) + (Layout.SheetShowFileInfo ? fileInfoHeight : -Layout.FrameMargin) + (Layout.SheetMargin * 2);
                }
                else
                {
                    tWidth = Layout.SheetSize.Width;
                    tHeight = Layout.SheetSize.Height;
                }

                int pad = 0;

                long TotalMem;
                long MegaBytes;
                if (Layout.SheetShowFileInfo || Layout.SheetShowCustomDataOverlay)
                {
                    // The {…} tokens of the custom text are replaced once per sheet. The result is
                    // stored in ParsedValue on the layout object itself, so every sheet drawn with
                    // this layout overwrites it.
                    if (Layout.SheetFileInfoFields.Text.value != null && Layout.SheetFileInfoFields.Text.value.Length > 0)
                    {
                        Layout.SheetFileInfoFields.Text.ParsedValue = Layout.SheetFileInfoFields.Text.value;
                        Layout.SheetFileInfoFields.Text.ParsedValue = Layout.SheetFileInfoFields.Text.ParsedValue.Replace("{filename}", Path.GetFileName(VideoInfo.File));
                        Layout.SheetFileInfoFields.Text.ParsedValue = Layout.SheetFileInfoFields.Text.ParsedValue.Replace("{filepath}", VideoInfo.File);
                        Layout.SheetFileInfoFields.Text.ParsedValue = Layout.SheetFileInfoFields.Text.ParsedValue.Replace("{filesize}", ConvBytes(VideoInfo.FileSize));
                        Layout.SheetFileInfoFields.Text.ParsedValue = Layout.SheetFileInfoFields.Text.ParsedValue.Replace("{framesize}", VideoInfo.FrameSize.Width.ToString() + " x " + VideoInfo.FrameSize.Height.ToString());
                        Layout.SheetFileInfoFields.Text.ParsedValue = Layout.SheetFileInfoFields.Text.ParsedValue.Replace("{framerate}", VideoInfo.FrameRate.ToString("0.00") + " FPS");
                        Layout.SheetFileInfoFields.Text.ParsedValue = Layout.SheetFileInfoFields.Text.ParsedValue.Replace("{videocodec}", VideoInfo.VideoCodec);
                        Layout.SheetFileInfoFields.Text.ParsedValue = Layout.SheetFileInfoFields.Text.ParsedValue.Replace("{videobitrate}", (VideoInfo.VideoKbps <= 0 ? "N/A" : VideoInfo.VideoKbps.ToString()) + " Kbps");
                        Layout.SheetFileInfoFields.Text.ParsedValue = Layout.SheetFileInfoFields.Text.ParsedValue.Replace("{audiocodec}", VideoInfo.AudioCodec);
                        Layout.SheetFileInfoFields.Text.ParsedValue = Layout.SheetFileInfoFields.Text.ParsedValue.Replace("{audiobitrate}", (VideoInfo.AudioKbps <= 0 ? "N/A" : VideoInfo.AudioKbps.ToString()) + " Kbps");
                        TimeSpan ts = TimeSpan.FromSeconds(VideoInfo.Duration);
                        Layout.SheetFileInfoFields.Text.ParsedValue = Layout.SheetFileInfoFields.Text.ParsedValue.Replace("{duration}", string.Format("{0:00}:{1:00}:{2:00}", ts.Hours, ts.Minutes, ts.Seconds));
                    }
                    else
                    {
                        Layout.SheetFileInfoFields.Text.ParsedValue = String.Empty;
                    }

                    // With FilePath also set, the File row shows the full path instead of the name
                    // only.
                    if (Layout.SheetFileInfoFields.FileName)
                    {
                        if (Layout.SheetFileInfoFields.FilePath)
                        {

                            fileInfoFields.Add(new sFileInfoField("File", VideoInfo.File));
                        }
                        else
                        {
                            fileInfoFields.Add(new sFileInfoField("File", Path.GetFileName(VideoInfo.File)));
                        }

                    }
                    if (Layout.SheetFileInfoFields.FileSize)
                        fileInfoFields.Add(new sFileInfoField("File Size", ConvBytes(VideoInfo.FileSize)));

                    if (Layout.SheetFileInfoFields.FrameSize) fileInfoFields.Add(new sFileInfoField("Frame Size", VideoInfo.FrameSize.Width.ToString() + " x " + VideoInfo.FrameSize.Height.ToString()));

                    if (Layout.SheetFileInfoFields.FrameRate) fileInfoFields.Add(new sFileInfoField("Frame Rate", VideoInfo.FrameRate.ToString("0.00") + " FPS"));

                    if (Layout.SheetFileInfoFields.Duration)
                    {
                        TimeSpan ts = TimeSpan.FromSeconds(VideoInfo.Duration);
                        fileInfoFields.Add(new sFileInfoField("Duration", string.Format("{0:00}:{1:00}:{2:00}", ts.Hours, ts.Minutes, ts.Seconds)));
                    }

                    // The codec rows are added only when a codec name is known; a bitrate of zero
                    // or less is left out of the value rather than printed as N/A, unlike in the
                    // template.
                    if (Layout.SheetFileInfoFields.VideoInfo)
                        if (!String.IsNullOrEmpty(VideoInfo.VideoCodec))
                            fileInfoFields.Add(new sFileInfoField("Video", VideoInfo.VideoCodec + (VideoInfo.VideoKbps <= 0 ? "" : " " + VideoInfo.VideoKbps.ToString() + " Kbps")));
                    if (Layout.SheetFileInfoFields.AudioInfo)
                        if (!String.IsNullOrEmpty(VideoInfo.AudioCodec))
                            fileInfoFields.Add(new sFileInfoField("Audio", VideoInfo.AudioCodec + (VideoInfo.AudioKbps <= 0 ? "" : " " + VideoInfo.AudioKbps.ToString() + " Kbps")));

                    if (!String.IsNullOrEmpty(Layout.SheetFileInfoFields.Text.name) || !String.IsNullOrEmpty(Layout.SheetFileInfoFields.Text.ParsedValue))
                        fileInfoFields.Add(new sFileInfoField(Layout.SheetFileInfoFields.Text.name, Layout.SheetFileInfoFields.Text.ParsedValue));
                    // pad is the longest non-empty name plus the line padding. For example, "File"
                    // and "File Size" with padding 2 give 11, so "File" is followed by 7 padding
                    // characters.
                    for (int i = 0; i < fileInfoFields.Count; i++)
                    {
                        if (!string.IsNullOrEmpty(fileInfoFields[i].name) && fileInfoFields[i].name.Length + Layout.SheetFileInfoLinePadding > pad)
                            pad = fileInfoFields[i].name.Length + Layout.SheetFileInfoLinePadding;
                    }
                }
                if (Layout.SheetShowFileInfo)
                {

                    // A SheetFileInfoHeight of 0 means measure it. A 1 × 1 scratch bitmap supplies
                    // the Graphics for measuring, and the sheet height is recomputed unless it is
                    // fixed.
                    using (Bitmap bmpA = new Bitmap(1, 1))
                    {
                        using (Graphics gA = Graphics.FromImage(bmpA))
                        {
                            if (fileInfoHeight == 0)
                            {
                                fileInfoHeight = CalculateFileInfoHeight(gA, fileInfoFields, Layout, tWidth, pad);
                                if (!definedSheetsize)
                                {
                                    tHeight = (Layout.Rows * (h + Layout.FrameMargin)) + (Layout.SheetShowFileInfo ? fileInfoHeight : -Layout.FrameMargin) + (Layout.SheetMargin * 2);
                                }
                            }
                        }
                    }
                }
                // Cells are fitted to the fixed sheet. For example, 1000 high, no header, sheet
                // margin 20, 3 rows and FrameMargin 10 give floor((1000 − 40 − 20) / 3) = 313;
                // 1200 wide with 4 columns gives floor(1130 / 4) = 282.
                if (definedSheetsize)
                {
                    //Calculate Frame Size
                    h = (int)Math.Floor((Layout.SheetSize.Height - fileInfoHeight - (Layout.SheetMargin * 2f) - ((Layout.Rows - 1f) * Layout.FrameMargin) - (Layout.SheetShowFileInfo ? Layout.FrameMargin : 0f)) / Layout.Rows);
                    w = (int)Math.Floor((Layout.SheetSize.Width - ((Layout.Columns - 1f) * Layout.FrameMargin) - (Layout.SheetMargin * 2f)) / Layout.Columns);
                }

                TotalMem = 0;
                MegaBytes = 0;
                try
                {
                    // This is used only in the error message. For example, 1350 × 600 × 4 =
                    // 3,240,000 bytes, reported as 3 MB after the two integer divisions.
                    unchecked { TotalMem = (long)tWidth * (long)tHeight * 4; }    //32bits aka 4 bytes per pixel
                    MegaBytes = TotalMem / 1024 / 1024;
                    using (Bitmap bmp = new Bitmap(tWidth, tHeight))
                    {
                        int x = 0;
                        int y = 0;
                        int frameIndex = 0;
                        int rw = w;
                        int rh = h;

                        int rcX = 0;
                        int rcY = 0;

                        // rw and rh are the image size inside a cell, and rcX and rcY centre it.
                        // With KeepAspect and no crop the image is letterboxed; with crop it fills
                        // the cell and GetZoomCropedImage trims it.
                        if (definedSheetsize && Layout.FrameKeepAspect && frames != null && frames.Length > 0 && frames[0] != null)
                        {
                            if (Layout.FrameCrop == false)
                            {
                                // For example, a 1920 × 1080 frame in a 300 × 300 cell gives 300 ×
                                // 168, so rcX = 0 and rcY = 150 − 84 = 66.
                                CalculateAspectRatio(frames[0].Width, frames[0].Height, w, h, ref rw, ref rh);
                                rcX = w / 2 - rw / 2;
                                rcY = h / 2 - rh / 2;
                            }
                            else
                            {
                                rw = w;
                                rh = h;
                            }
                        }
                        else
                        {
                            // When the sheet size is not fixed, an auto width or height already
                            // follows the frame aspect, so aspect fitting applies only when both
                            // frame dimensions are set by hand. Otherwise the image is stretched
                            // to w × h.
                            if (Layout.FrameKeepAspect && !(Layout.FrameHeightAuto | Layout.FrameWidthAuto | (frames == null || frames.Length == 0 || frames[0] == null)))
                            {
                                if (Layout.FrameCrop == false)
                                {
                                    CalculateAspectRatio(frames[0].Width, frames[0].Height, w, h, ref rw, ref rh);
                                    rcX = w / 2 - rw / 2;
                                    rcY = h / 2 - rh / 2;
                                }
                                else
                                {
                                    rw = w;
                                    rh = h;
                                }

                            }
                        }

                        using (Graphics g = Graphics.FromImage(bmp))
                        {

                            g.InterpolationMode = Layout.InterpolationMode;
                            g.TextRenderingHint = Layout.TextRenderingHint;
                            g.SmoothingMode = Layout.SmoothingMode;

                            // The background colour is painted first, so anything not covered
                            // later, including transparent cell areas, shows it.
                            g.Clear(Layout.SheetBackgroundColor);

                            // The lock serialises use of the shared layout image with any other
                            // code that locks the same object; failures while drawing it are
                            // swallowed, so the sheet is kept without the image.
                            lock (Layout.SheetBackgroundImage)
                            {
                                try
                                {
                                    if (Layout.SheetBackgroundImage != null && Layout.SheetBackgroundImage.Image != null)
                                    {
                                        Rectangle dRect = new Rectangle(0, 0, tWidth, tHeight);
                                        Rectangle sRect = new Rectangle(0, 0, Layout.SheetBackgroundImage.Image.Width, Layout.SheetBackgroundImage.Image.Height);
                                        Rectangle backImageRect = new Rectangle();

                                        switch (Layout.SheetBackgroundImage.ScaleMode)
                                        {
                                            case cLayoutImage.ScaleModes.None:
                                                if (Layout.SheetBackgroundImage.Center)
                                                {
                                                    // At natural size, centring uses half the difference
                                                    // of the sizes and may give negative offsets when
                                                    // the image is larger than the sheet; the overflow
                                                    // is clipped.
                                                    backImageRect = new Rectangle((dRect.Width / 2) - (sRect.Width / 2), dRect.Height / 2 - sRect.Height / 2, sRect.Width, sRect.Height);
                                                }
                                                else
                                                {
                                                    backImageRect = new Rectangle(0, 0, sRect.Width, sRect.Height);
                                                }
                                                break;
                                            case cLayoutImage.ScaleModes.Stretch:
                                                backImageRect = new Rectangle(0, 0, dRect.Width, dRect.Height);
                                                break;
                                            case cLayoutImage.ScaleModes.Fit:
                                                int rw2 = 0;
                                                int rh2 = 0;
                                                CALVOBEX.Graphic.GraphicsExtension.CalculateAspectRatio(
                                                    g,
                                                    sRect.Width,
                                                    sRect.Height,
                                                    dRect.Width,
                                                    dRect.Height,
                                                    ref rw2,
                                                    ref rh2);
                                                if (Layout.SheetBackgroundImage.Center)
                                                {
                                                    backImageRect = new Rectangle((dRect.Width / 2) - (rw2 / 2), dRect.Height / 2 - rh2 / 2, rw2, rh2);
                                                }
                                                else
                                                {
                                                    backImageRect = new Rectangle(0, 0, rw2, rh2);
                                                }
                                                break;
                                        }

                                        // Below full opacity the drawing goes through the
                                        // GraphicsExtension overload that takes the opacity value;
                                        // at 255 a plain DrawImage is used.
                                        if (Layout.SheetBackgroundImage.Opacity < 255)
                                            CALVOBEX.Graphic.GraphicsExtension.DrawImage(g, Layout.SheetBackgroundImage.Image, backImageRect, sRect, GraphicsUnit.Pixel, Layout.SheetBackgroundImage.Opacity);
                                        else
                                            g.DrawImage(Layout.SheetBackgroundImage.Image, backImageRect, sRect, GraphicsUnit.Pixel);
                                    }
                                }
                                catch { }
                            }

                            if (Layout.SheetShowFileInfo)
                            {

                                #region "FileInfo draw"


                                // The box spans the sheet width inside SheetMargin. The text area
                                // is inset by the font margin, and the border rectangle is inset
                                // by half the pen width so that the stroke stays inside the box.
                                Rectangle FileInfoRectangle = new Rectangle(Layout.SheetMargin, Layout.SheetMargin, tWidth - Layout.SheetMargin * 2, fileInfoHeight);

                                Rectangle FileInfoTextRect = new Rectangle(FileInfoRectangle.Left + Layout.SheetFileInfoFont.Margin, FileInfoRectangle.Top + Layout.SheetFileInfoFont.Margin, FileInfoRectangle.Width - Layout.SheetFileInfoFont.Margin * 2 - 1, FileInfoRectangle.Height - Layout.SheetFileInfoFont.Margin * 2 - 1);
                                Rectangle FileInfoFrameRect = new Rectangle(FileInfoRectangle.Left + Layout.SheetFileInfoBorderSize / 2, FileInfoRectangle.Top + Layout.SheetFileInfoBorderSize / 2, FileInfoRectangle.Width - Layout.SheetFileInfoBorderSize, FileInfoRectangle.Height - Layout.SheetFileInfoBorderSize);
                                Rectangle FileInfoBackRectangle = new Rectangle(FileInfoRectangle.X, FileInfoRectangle.Y, FileInfoRectangle.Width - 1, FileInfoRectangle.Height - 1);
                                Bitmap FileInfoTransparentBack = null;

                                #region "FileInfo shadow"
                                //File Info
                                if (Layout.SheetFileInfoBackgroundTransparent && FileInfoBackRectangle.Width > 0 && FileInfoBackRectangle.Height > 0)
                                {
                                    if (bmp.Width > 0 && bmp.Height > 0)
                                    {
                                        if (Layout.SheetFileInfoBackgroundTransparent)
                                        {
                                            FileInfoTransparentBack = new Bitmap(FileInfoBackRectangle.Width, FileInfoBackRectangle.Height);
                                            using (Graphics gt = Graphics.FromImage(FileInfoTransparentBack))
                                            {
                                                g.InterpolationMode = Layout.InterpolationMode;

                                                gt.DrawImage(bmp, new Rectangle(0, 0, FileInfoBackRectangle.Width, FileInfoBackRectangle.Height), new Rectangle(FileInfoBackRectangle.X,
                                                                                            FileInfoBackRectangle.Y, FileInfoBackRectangle.Width, FileInfoBackRectangle.Height), GraphicsUnit.Pixel);
                                            }
                                        }
                                    }

                                }

                                if (Layout.SheetFileInfoShadow)
                                {
                                    RectangleF shadowRectF = new RectangleF(FileInfoRectangle.Left + Layout.SheetFileInfoShadowOffset.X - 1, FileInfoRectangle.Top + Layout.SheetFileInfoShadowOffset.Y - 1, FileInfoRectangle.Width, FileInfoRectangle.Height);
                                    // A rounding of −1 means half the shadow's X offset; for
                                    // example, an offset of 6 gives rounding 3.
                                    g.FillRoundedRectangle(fileInfoShadowBrush, shadowRectF, Layout.SheetFileInfoShadowRounding == -1 ? (int)(0.5f * Layout.SheetFileInfoShadowOffset.X) : Layout.SheetFileInfoShadowRounding);
                                }
                                #endregion

                                #region "FileInfo background"
                                // Fills and copies are drawn without smoothing so that their edges
                                // stay on whole pixels; the layout's mode is restored right after.
                                g.SmoothingMode = SmoothingMode.None;
                                //File Info background
                                if (Layout.SheetFileInfoBackgroundTransparent && FileInfoTransparentBack != null)
                                    g.DrawImage(FileInfoTransparentBack, FileInfoBackRectangle);
                                else
                                    g.FillRectangle(fileInfoBackgroundBrush, FileInfoBackRectangle);
                                if (FileInfoTransparentBack != null)
                                {
                                    FileInfoTransparentBack.Dispose();
                                    FileInfoTransparentBack = null;
                                }
                                if (Layout.SheetFileInfoBorder)
                                    g.DrawRectangle(fileInfoBorderPen, FileInfoFrameRect);
                                g.SmoothingMode = Layout.SmoothingMode;
                                #endregion background


                                #region "FileInfo Text"
                                if (ShowDebugInfo) g.DrawRectangle(GetDebugPen(Color.Turquoise, DashStyle.DashDotDot), FileInfoTextRect);

                                g.SmoothingMode = Layout.SmoothingMode;

                                // Calculate Info Height
                                h2 = 0;

                                Graphic.FontMetrics fm0 = g.GetFontMetrics(Layout.SheetFileInfoFont.Font);
                                Graphic.FontMetrics fm1 = g.GetFontMetrics(Layout.SheetFileInfoValueFont.Font);

                                // The same row layout as in CalculateFileInfoHeight, here starting
                                // at the top of the text area and drawing as it goes, so a height
                                // measured there fits what is drawn here.
                                actualY = FileInfoTextRect.Top;
                                for (int i = 0; i < fileInfoFields.Count; i++)
                                {
                                    string n = "";
                                    if (fileInfoFields[i].name != null && fileInfoFields[i].name.Length > 0)
                                    {
                                        n = fileInfoFields[i].name.PadRight(pad, Layout.SheetFileInfoLinePaddingChar);
                                    }

                                    SizeF sz0 = SizeF.Empty;
                                    if (Layout.SheetFileInfoValueFont.Outline)
                                    {
                                        sz0 = g.MeasureStringOutlined(n, Layout.SheetFileInfoFont.Font, FileInfoTextRect.Width, Layout.SheetFileInfoFont.StringFormat, Layout.SheetFileInfoValueFont.OutlineSize);
                                    }
                                    else
                                    {
                                        sz0 = g.MeasureString(n, Layout.SheetFileInfoFont.Font, FileInfoTextRect.Width, Layout.SheetFileInfoFont.StringFormat);
                                    }
                                    Rectangle rectA = new Rectangle(FileInfoTextRect.Left, actualY, (int)sz0.Width + 1, (int)sz0.Height + 1);

                                    SizeF sz1 = SizeF.Empty;
                                    if (Layout.SheetFileInfoValueFont.Outline)
                                    {
                                        if (fileInfoFields[i].value == null || fileInfoFields[i].value.Length == 0)
                                        {
                                            sz1 = g.MeasureStringOutlined("H", Layout.SheetFileInfoValueFont.Font, FileInfoTextRect.Width - rectA.Width, Layout.SheetFileInfoFont.StringFormat, Layout.SheetFileInfoValueFont.OutlineSize);
                                        }
                                        else
                                        {
                                            sz1 = g.MeasureStringOutlined(fileInfoFields[i].value, Layout.SheetFileInfoValueFont.Font, FileInfoTextRect.Width - rectA.Width, Layout.SheetFileInfoFont.StringFormat, Layout.SheetFileInfoValueFont.OutlineSize);
                                        }
                                    }
                                    else
                                    {
                                        if (fileInfoFields[i].value == null || fileInfoFields[i].value.Length == 0)
                                        {
                                            sz1 = g.MeasureString("H", Layout.SheetFileInfoValueFont.Font, FileInfoTextRect.Width - rectA.Width, Layout.SheetFileInfoFont.StringFormat);
                                        }
                                        else
                                        {
                                            sz1 = g.MeasureString(fileInfoFields[i].value, Layout.SheetFileInfoValueFont.Font, FileInfoTextRect.Width - rectA.Width, Layout.SheetFileInfoFont.StringFormat);
                                        }
                                    }

                                    Rectangle rectB = new Rectangle(rectA.Right, actualY, FileInfoTextRect.Width - rectA.Width, (int)sz1.Height);
                                    // As soon as a name row would end below the text area, drawing
                                    // stops and every later field is left out.
                                    if (rectA.Top + rectA.Height > FileInfoTextRect.Top + FileInfoTextRect.Height)
                                    {
                                        break;
                                    }
                                    else if (rectA.Top + rectA.Height > FileInfoTextRect.Top + FileInfoTextRect.Height)
                                    {
                                        rectA.Height = (FileInfoTextRect.Height) - (rectA.Top);
                                    }
                                    // A value box that runs past the bottom is cut to the
                                    // remaining height, which clips its wrapped lines.
                                    if (rectB.Top + rectB.Height > FileInfoTextRect.Top + FileInfoTextRect.Height)
                                    {
                                        rectB.Height = (FileInfoTextRect.Top + FileInfoTextRect.Height) - rectB.Top;
                                    }

                                    if (rectB.Height > rectA.Height)
                                    {
                                        h2 = fm1.Height - fm1.Ascent;
                                        rectA.Offset(0, fm1.Descent - fm0.Descent);
                                        actualY += rectB.Height + h2;
                                    }
                                    else
                                    {
                                        h2 = fm0.Height - fm0.Ascent;
                                        if (n.Length > 0)
                                        {
                                            rectB.Offset(0, fm0.Ascent - fm1.Ascent);
                                        }
                                        actualY += rectA.Height + h2;
                                    }

                                    if (ShowDebugInfo)
                                    {
                                        g.DrawLine(Pens.Gray, rectA.Left, rectA.Top, rectA.Left + rectA.Width, rectA.Top);
                                        g.DrawLine(Pens.Yellow, rectA.Left, rectA.Top + fm0.Descent, rectA.Left + rectA.Width, rectA.Top + fm0.Descent);
                                        g.DrawLine(Pens.Red, rectA.Left, rectA.Top + fm0.Ascent, rectA.Left + rectA.Width, rectA.Top + fm0.Ascent);
                                        g.DrawLine(Pens.White, rectA.Left, rectA.Top + fm0.Height, rectA.Left + rectA.Width, rectA.Top + fm0.Height);
                                        g.DrawLine(Pens.Gray, rectA.Left, rectA.Top + rectA.Height, rectA.Left + rectA.Width, rectA.Top + rectA.Height);
                                        g.DrawLine(Pens.Gray, rectB.Left, rectB.Top, rectB.Left + rectB.Width, rectB.Top);
                                        g.DrawLine(Pens.Yellow, rectB.Left, rectB.Top + fm1.Descent, rectB.Left + rectB.Width, rectB.Top + fm1.Descent);
                                        g.DrawLine(Pens.Red, rectB.Left, rectB.Top + fm1.Ascent, rectB.Left + rectB.Width, rectB.Top + fm1.Ascent);
                                        g.DrawLine(Pens.White, rectB.Left, rectB.Top + fm1.Height, rectB.Left + rectB.Width, rectB.Top + fm1.Height);
                                        g.DrawLine(Pens.Gray, rectB.Left, rectB.Top + rectB.Height, rectB.Left + rectB.Width, rectB.Top + rectB.Height);
                                    }

                                    g.SmoothingMode = Layout.SheetFileInfoFont.SmoothingMode;
                                    g.TextRenderingHint = Layout.SheetFileInfoFont.TextRenderingHint;

                                    // The shadow is drawn first at the shadow offset and the
                                    // rectangle is moved back, so the main text lands on top at
                                    // the original position.
                                    if (Layout.SheetFileInfoFont.Shadow)
                                    {
                                        rectA.Offset(Layout.SheetFileInfoFont.ShadowOffset.X, Layout.SheetFileInfoFont.ShadowOffset.Y);
                                        g.DrawString(n, Layout.SheetFileInfoFont.Font, fileInfoNameShadowBrush, rectA, Layout.SheetFileInfoFont.StringFormat);
                                        rectA.Offset(-Layout.SheetFileInfoFont.ShadowOffset.X, -Layout.SheetFileInfoFont.ShadowOffset.Y);

                                    }
                                    if (Layout.SheetFileInfoFont.Outline)
                                    {
                                        g.DrawStringOutlined(n, rectA, Layout.SheetFileInfoFont.Font, Layout.SheetFileInfoFont.StringFormat, fileInfoNameOutlinePen, fileInfoNameBrush);
                                    }
                                    else
                                    {
                                        g.DrawString(n, Layout.SheetFileInfoFont.Font, fileInfoNameBrush, rectA, Layout.SheetFileInfoFont.StringFormat);
                                    }
                                    if (ShowDebugInfo) g.DrawRectangle(GetDebugPen(Color.White, DashStyle.DashDotDot), rectA);

                                    g.SmoothingMode = Layout.SheetFileInfoValueFont.SmoothingMode;
                                    g.TextRenderingHint = Layout.SheetFileInfoValueFont.TextRenderingHint;
                                    if (Layout.SheetFileInfoValueFont.Shadow)
                                    {
                                        rectB.Offset(Layout.SheetFileInfoValueFont.ShadowOffset.X, Layout.SheetFileInfoValueFont.ShadowOffset.Y);
                                        g.DrawString(fileInfoFields[i].value, Layout.SheetFileInfoValueFont.Font, fileInfoVariableShadowBrush, rectB, Layout.SheetFileInfoValueFont.StringFormat);
                                        rectB.Offset(-Layout.SheetFileInfoValueFont.ShadowOffset.X, -Layout.SheetFileInfoValueFont.ShadowOffset.Y);
                                    }
                                    if (Layout.SheetFileInfoValueFont.Outline)
                                    {
                                        g.DrawStringOutlined(fileInfoFields[i].value, rectB, Layout.SheetFileInfoValueFont.Font, Layout.SheetFileInfoValueFont.StringFormat, fileInfoVariableOutlinePen, fileInfoVariableBrush);
                                    }
                                    else
                                    {
                                        g.DrawString(fileInfoFields[i].value, Layout.SheetFileInfoValueFont.Font, fileInfoVariableBrush, rectB, Layout.SheetFileInfoValueFont.StringFormat);
                                    }
                                    if (ShowDebugInfo) g.DrawRectangle(GetDebugPen(Color.White, DashStyle.DashDotDot), rectB);
                                }
                                g.TextRenderingHint = Layout.TextRenderingHint;
                                g.SmoothingMode = Layout.SmoothingMode;
                                #endregion //FileInfo Text
                                #endregion //Draw FileInfo
                            }

                            if (Layout.SheetBorder)
                                g.DrawRectangle(sheetBorderPen, new Rectangle(Layout.SheetBorderSize / 2, Layout.SheetBorderSize / 2, tWidth - Layout.SheetBorderSize, tHeight - Layout.SheetBorderSize));


                            #region "Thumb image processing"


                            // For example, with h 180, FrameMargin 10, SheetMargin 20 and no
                            // header, rows start at y = 20, 210 and 400; with the header each row
                            // moves down by FrameMargin plus the header height.
                            for (int Row = 0; Row < Layout.Rows; Row++)
                            {
                                y = Row * (h + Layout.FrameMargin) + Layout.SheetMargin + (Layout.SheetShowFileInfo ? Layout.FrameMargin + fileInfoHeight : 0);

                                // When the sheet is fixed and smaller than the grid, rows and
                                // columns that start beyond the sheet are skipped, but frameIndex
                                // only counts cells actually visited.
                                if (y > tHeight) break;

                                for (int Column = 0; Column < Layout.Columns; Column++)
                                {

                                    x = Column * (w + Layout.FrameMargin) + Layout.SheetMargin;
                                    if (x > tWidth) break;

                                    #region "Area rectangles"

                                    // rectImg is where the picture goes, shifted by the letterbox
                                    // offset. The other rectangles cover the whole cell, minus one
                                    // pixel, for the background, the inset info text and the
                                    // border.
                                    RectangleF rectImg = new RectangleF(x + rcX, y + rcY, rw, rh);
                                    RectangleF rectSrcRoundedbig = new RectangleF(x, y, w - 1f, h - 1f);
                                    RectangleF rectInfo = new RectangleF();

                                    if (Layout.FrameShowInfo)
                                        rectInfo = new RectangleF(rectSrcRoundedbig.Left + Layout.FrameInfoFont.Margin + Layout.FrameBorderSize, rectSrcRoundedbig.Top + Layout.FrameInfoFont.Margin + Layout.FrameBorderSize, rectSrcRoundedbig.Width - Layout.FrameInfoFont.Margin * 2 - Layout.FrameBorderSize * 2, rectSrcRoundedbig.Height - Layout.FrameInfoFont.Margin * 2 - Layout.FrameBorderSize * 2);

                                    // Insetting by half the border width keeps the pen stroke
                                    // inside the cell instead of spilling into the margin.
                                    RectangleF rectSrcRoundedSmall = new RectangleF(rectSrcRoundedbig.Left + Layout.FrameBorderSize / 2, rectSrcRoundedbig.Top + Layout.FrameBorderSize / 2, rectSrcRoundedbig.Width - Layout.FrameBorderSize + 1f, rectSrcRoundedbig.Height - Layout.FrameBorderSize + 1f);
                                    #endregion

                                    #region "Thumbnail Background"

                                    RectangleF FrameRectangle = new RectangleF(rectSrcRoundedbig.X, rectSrcRoundedbig.Y, rectSrcRoundedbig.Width, rectSrcRoundedbig.Height);
                                    //Frame
                                    Bitmap transparentBack = null;
                                    // The same copy-back used for the header: the sheet pixels
                                    // under the cell become its background so the background image
                                    // shows through.
                                    if (Layout.FrameBackgroundTransparent && FrameRectangle.Width > 0 && FrameRectangle.Height > 0)
                                    {
                                        if (bmp.Width > 0 && bmp.Height > 0)
                                        {
                                            transparentBack = new Bitmap((int)FrameRectangle.Width, (int)FrameRectangle.Height);
                                            using (Graphics gt = Graphics.FromImage(transparentBack))
                                            {
                                                g.InterpolationMode = Layout.InterpolationMode;

                                                gt.DrawImage(bmp, new RectangleF(0, 0, FrameRectangle.Width, FrameRectangle.Height), new RectangleF(FrameRectangle.X,
                                                                                            FrameRectangle.Y, FrameRectangle.Width, FrameRectangle.Height), GraphicsUnit.Pixel);
                                            }
                                        }


                                    }

                                    if (Layout.FrameShadow)
                                    {
                                        RectangleF shadowRectF = new RectangleF(rectSrcRoundedbig.Left + Layout.FrameShadowOffset.X, rectSrcRoundedbig.Top + Layout.FrameShadowOffset.Y, rectSrcRoundedbig.Width, rectSrcRoundedbig.Height);
                                        g.FillRoundedRectangle(frameShadowBrush, shadowRectF, Layout.FrameShadowRounding == -1 ? (int)(0.5f * Layout.FrameShadowOffset.X) : Layout.FrameShadowRounding);
                                    }

                                    g.SmoothingMode = SmoothingMode.None;
                                    if (Layout.FrameBackgroundTransparent && transparentBack != null)
                                    {
                                        g.DrawImage(transparentBack, FrameRectangle);
                                    }
                                    else
                                    {
                                        g.FillRectangle(frameBackgroundBrush, FrameRectangle);
                                    }

                                    g.SmoothingMode = Layout.SmoothingMode;

                                    if (transparentBack != null)
                                    {
                                        transparentBack.Dispose();
                                        transparentBack = null;
                                    }

                                    #endregion

                                    //Draw thumbnail

                                    try
                                    {

                                        cFrame Frame = null;

                                        // A missing or null frame becomes a placeholder with no
                                        // bitmap, so the cell still gets its background, info text
                                        // and border.
                                        if (frames != null && frames.Length > frameIndex)
                                        {
                                            if (frames[frameIndex] != null)
                                            {
                                                Frame = frames[frameIndex];
                                            }
                                            else
                                            {
                                                Frame = new cFrame(null, new sTime("00:00:00","00:00:00", 0), w, h, 0, Layout.Columns * Layout.Rows, TimeSpan.FromSeconds(1));
                                            }
                                        }
                                        else
                                        {
                                            Frame = new cFrame(null, new sTime("00:00:00","00:00:00", 0), w, h, 0, Layout.Columns * Layout.Rows, TimeSpan.FromSeconds(1));
                                        }

                                        if(Frame.Bmp!=null)
                                        {
                                            // Crop mode scales the frame to cover the whole cell
                                            // and trims the overflow; otherwise the frame is drawn
                                            // into rectImg, letterboxed or stretched as worked out
                                            // above.
                                            if (Layout.FrameCrop == true)
                                            {
                                                using (var croped = GetZoomCropedImage(Frame.Bmp, rectImg, g.InterpolationMode))
                                                {
                                                    g.DrawImage(croped, rectImg);
                                                }
                                            }
                                            else
                                            {
                                                g.DrawImage(Frame.Bmp, rectImg);
                                            }
                                        }


                                        if (Layout.FrameShowInfo)
                                        {
                                            g.TextRenderingHint = Layout.FrameInfoFont.TextRenderingHint;
                                            g.SmoothingMode = Layout.FrameInfoFont.SmoothingMode;

                                            if (Layout.FrameInfoFont.Shadow)
                                            {
                                                rectInfo.Offset(Layout.FrameInfoFont.ShadowOffset.X, Layout.FrameInfoFont.ShadowOffset.Y);
                                                g.DrawString(Frame.Time.time, Layout.FrameInfoFont.Font, frameInfoShadowBrush, rectInfo, Layout.FrameInfoFont.StringFormat);
                                                rectInfo.Offset(-Layout.FrameInfoFont.ShadowOffset.X, -Layout.FrameInfoFont.ShadowOffset.Y);
                                            }
                                            if (Layout.FrameInfoFont.Outline)
                                            {
                                                g.DrawStringOutlined(Frame.Time.time, rectInfo, Layout.FrameInfoFont.Font, Layout.FrameInfoFont.StringFormat, frameInfoOutlinePen, frameInfoBrush);
                                            }
                                            else
                                            {
                                                g.DrawString(Frame.Time.time, Layout.FrameInfoFont.Font, frameInfoBrush, rectInfo, Layout.FrameInfoFont.StringFormat);
                                            }
                                        }

                                        if (!String.IsNullOrEmpty(Layout.FrameOverlayText))
                                        {
                                            if (Layout.FrameOverlayTextFont.Outline)
                                            {
                                                g.DrawStringOutlined(Layout.FrameOverlayText, rectInfo, Layout.FrameOverlayTextFont.Font, Layout.FrameOverlayTextFont.StringFormat, frameOverlayTextOutlinePen, frameOverlayTextBrush);
                                            }
                                            else
                                            {
                                                g.DrawString(Layout.FrameOverlayText, Layout.FrameOverlayTextFont.Font, frameOverlayTextBrush, rectInfo, Layout.FrameOverlayTextFont.StringFormat);
                                            }
                                        }
                                    }
                                    catch { }

                                    // Per-cell text settings are reset to the layout defaults so
                                    // that the border and the next cell start from a known state,
                                    // including after a swallowed drawing error.
                                    g.TextRenderingHint = Layout.TextRenderingHint;
                                    g.SmoothingMode = Layout.SmoothingMode;

                                    //Border
                                    if (Layout.FrameBorder)
                                        g.DrawRectangle(frameBorderPen, Rectangle.Ceiling(rectSrcRoundedSmall));

                                    // Cells take frames in row-major order. For example, with 4
                                    // columns the cell in row 1, column 2 uses frames[6].
                                    frameIndex += 1;
                                }

                            }
                            // The parsed custom text is drawn over the whole sheet from its
                            // top-left corner, after the grid, so it lies on top of the frames.
                            if (Layout.SheetShowCustomDataOverlay)
                            {
                                // A clone is aligned top-left so that the layout's own
                                // StringFormat keeps its alignment for the header values.
                                StringFormat stringFormatInfo2 = (StringFormat)Layout.SheetFileInfoValueFont.StringFormat.Clone();
                                stringFormatInfo2.Alignment = StringAlignment.Near;
                                stringFormatInfo2.LineAlignment = StringAlignment.Near;
                                Rectangle rectCustomInfo = new Rectangle(Layout.SheetMargin+Layout.SheetFileInfoFont.Margin, Layout.SheetMargin + Layout.SheetFileInfoFont.Margin, tWidth - Layout.SheetFileInfoFont.Margin*2, tHeight - Layout.SheetFileInfoFont.Margin*2);

                                g.TextRenderingHint = Layout.FrameInfoFont.TextRenderingHint;
                                g.SmoothingMode = Layout.FrameInfoFont.SmoothingMode;
                                if (Layout.SheetFileInfoValueFont.Shadow)
                                {
                                    rectCustomInfo.Offset(Layout.SheetFileInfoValueFont.ShadowOffset.X, Layout.SheetFileInfoValueFont.ShadowOffset.Y);
                                    g.DrawString(Layout.SheetFileInfoFields.Text.ParsedValue, Layout.SheetFileInfoValueFont.Font, fileInfoVariableShadowBrush, rectCustomInfo, stringFormatInfo2);
                                    rectCustomInfo.Offset(-Layout.SheetFileInfoValueFont.ShadowOffset.X, -Layout.SheetFileInfoValueFont.ShadowOffset.Y);
                                }
                                if (Layout.SheetFileInfoValueFont.Outline)
                                {
                                    g.DrawStringOutlined(Layout.SheetFileInfoFields.Text.ParsedValue, rectCustomInfo, Layout.SheetFileInfoValueFont.Font, stringFormatInfo2, fileInfoVariableOutlinePen, fileInfoVariableBrush);
                                }
                                else
                                {
                                    g.DrawString(Layout.SheetFileInfoFields.Text.ParsedValue, Layout.SheetFileInfoValueFont.Font, fileInfoVariableBrush, rectCustomInfo, stringFormatInfo2);
                                }
                            }
                            // The overlay image goes last, on top of everything, at the layout's
                            // position. Its drawing errors are swallowed like those of the
                            // background image.
                            lock (Layout.SheetOverlayImage)
                            {
                                try
                                {
                                    if (Layout.SheetOverlayImage.Image != null)
                                    {
                                        Rectangle dRect = new Rectangle(Layout.SheetOverlayImage.Position.X, Layout.SheetOverlayImage.Position.Y, Layout.SheetOverlayImage.Size.Width, Layout.SheetOverlayImage.Size.Height);
                                        Rectangle sRect = new Rectangle(0, 0, Layout.SheetOverlayImage.Image.Width, Layout.SheetOverlayImage.Image.Height);
                                        Rectangle backImageRect = new Rectangle();

                                        switch (Layout.SheetOverlayImage.ScaleMode)
                                        {
                                            case cLayoutImage.ScaleModes.Fit:
                                                int rw2 = 0;
                                                int rh2 = 0;
                                                CALVOBEX.Graphic.GraphicsExtension.CalculateAspectRatio(
                                                    g,
                                                    sRect.Width,
                                                    sRect.Height,
                                                    Layout.SheetOverlayImage.Size.Width,
                                                    Layout.SheetOverlayImage.Size.Height,
                                                    ref rw2,
                                                    ref rh2);
                                                backImageRect = new Rectangle(Layout.SheetOverlayImage.Position.X, Layout.SheetOverlayImage.Position.Y, rw2, rh2);
                                                break;
                                            case cLayoutImage.ScaleModes.None:
                                                // Without scaling, only a Size-sized piece from the
                                                // image's top-left corner is copied 1:1.
                                                sRect = new Rectangle(0, 0, Layout.SheetOverlayImage.Size.Width, Layout.SheetOverlayImage.Size.Height);
                                                backImageRect = new Rectangle(Layout.SheetOverlayImage.Position.X, Layout.SheetOverlayImage.Position.Y, Layout.SheetOverlayImage.Size.Width, Layout.SheetOverlayImage.Size.Height);
                                                break;
                                            case cLayoutImage.ScaleModes.Stretch:
                                                backImageRect = new Rectangle(Layout.SheetOverlayImage.Position.X, Layout.SheetOverlayImage.Position.Y, Layout.SheetOverlayImage.Size.Width, Layout.SheetOverlayImage.Size.Height);
                                                break;
                                        }

                                        if (Layout.SheetOverlayImage.Opacity < 255)
                                            CALVOBEX.Graphic.GraphicsExtension.DrawImage(g, Layout.SheetOverlayImage.Image, backImageRect, sRect, GraphicsUnit.Pixel, Layout.SheetOverlayImage.Opacity);
                                        else
                                            g.DrawImage(Layout.SheetOverlayImage.Image, backImageRect, sRect, GraphicsUnit.Pixel);
                                    }
                                }
                                catch { }
                            }
                            #endregion //Thumb image processing


                        }
                        // bmp is disposed when the using block ends, so a copy is returned and the
                        // caller owns it.
                        return new Bitmap(bmp);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure while allocating or drawing the sheet is reported with the sheet
                    // size, since a very large sheet is the case this message describes.
                    error = "Error creating buffer of size " + tWidth.ToString("0,0") + " x " + tHeight.ToString("0,0") + " (" + MegaBytes.ToString("#,0") + " Mega Bytes.):\n" + ex.Message;
                    return null;
                }
            }
            catch (Exception ex)
            {
                error = "Error creating thumbnail:\n" + ex.Message;
                return null;
            }
            finally
            {
                // The null-conditional dispose covers brushes and pens that were never created
                // because a constructor before them threw.
                foreach (IDisposable item in new IDisposable[] { fileInfoShadowBrush, fileInfoBackgroundBrush, fileInfoNameShadowBrush, fileInfoNameBrush, fileInfoVariableShadowBrush, fileInfoVariableBrush, frameShadowBrush, frameBackgroundBrush, frameInfoShadowBrush, frameInfoBrush, frameOverlayTextBrush,
                    fileInfoBorderPen, fileInfoNameOutlinePen, fileInfoVariableOutlinePen, sheetBorderPen, frameInfoOutlinePen, frameOverlayTextOutlinePen, frameBorderPen })
                    item?.Dispose();
            }

        }

        /// <summary>
        /// The cast expects the image to be a Bitmap; anything else throws InvalidCastException,
        /// which the caller's cell-level catch swallows.
        /// </summary>
        private Bitmap GetZoomCropedImage(Image org, RectangleF rectDest, InterpolationMode interpolationMode)
        {
            return GetZoomCropedImage((Bitmap)org, rectDest, interpolationMode);
        }
        /// <summary>
        /// Scales the source to cover the target and centres it; the part outside the bitmap is
        /// clipped. For example, 1920 × 1080 into 300 × 300 is drawn as 533 × 300 at x = −116, and
        /// into 400 × 100 as 400 × 225 at y = −62.
        /// </summary>
        private Bitmap GetZoomCropedImage(Bitmap org, RectangleF rectDest, InterpolationMode interpolationMode)
        {
            float rectSourceAspect = rectDest.Width / rectDest.Height;
            float origAspect = (float)org.Width / (float)org.Height;
            float rClip;
            if (rectSourceAspect < origAspect)
            {
                rClip = rectDest.Width;
            }
            else
            {
                rClip = (rectDest.Height / (float)org.Height) * (float)org.Width;               
            }

            Bitmap bmpCrop = new Bitmap((int)rectDest.Width, (int)rectDest.Height);
            using (Graphics g = Graphics.FromImage(bmpCrop))
            {
                g.InterpolationMode = interpolationMode;

                Rectangle destClipRect = new Rectangle();
                Rectangle srcClipRect = new Rectangle(0, 0, org.Width, org.Height);
                // rClip is the width the source would have when scaled to the target height.
                // Narrower than the target means the width must be matched, with the height
                // overflowing; otherwise the height is matched and the width overflows.
                if (rClip < bmpCrop.Width)
                {
                    float ratio = (float)org.Width / (float)bmpCrop.Width;
                    float aRight = org.Width / ratio;
                    float rw = (float)org.Height / org.Width;
                    float aBot = aRight * rw;

                    destClipRect = new Rectangle(bmpCrop.Width / 2 - (int)aRight / 2, (bmpCrop.Height / 2) - (int)aBot / 2, (int)aRight, (int)aBot);

                }
                else
                {
                    var ratio = (float)org.Height / (float)bmpCrop.Height;
                    var aBot = org.Height / ratio;
                    var rw = (float)org.Width / (float)org.Height;
                    var aRight = aBot * rw;

                    destClipRect = new Rectangle(bmpCrop.Width / 2 - (int)aRight / 2, (bmpCrop.Height / 2) - (int)aBot / 2, (int)aRight, (int)aBot);
                }
                g.DrawImage(org, destClipRect, srcClipRect, GraphicsUnit.Pixel);
            }
            return bmpCrop;
        }
        /// <summary>
        /// Resuming also clears the extractor's pause flag through the State setter, and the
        /// worker's 250 ms wait loop ends.
        /// </summary>
        public void Continue()
        {
            if (State == RunStates.Paused)
                State = RunStates.Running;
        }
        /// <summary>
        /// Stop only requests cancellation. The state stays Running or Paused until the worker
        /// exits and Completed sets it to Stopped, so callers should wait for OnComplete.
        /// </summary>
        public void Stop()
        {
            if (State == RunStates.Stopped)
            {
                return;
            }
            else
            {
                this.cancellationTokenSource.Cancel();
                return;
            }
        }
        /// <summary>
        /// The extractor pauses through ThreadPaused. The worker loop itself pauses only after the
        /// current file has finished.
        /// </summary>
        public void Pause()
        {
            if (State == RunStates.Running)
                State = RunStates.Paused;
        }
        /// <summary>
        /// Created fresh by each Start. It is null before the first run, and
        /// GenerateThumbnailFrames then falls back to CancellationToken.None.
        /// </summary>
        CancellationTokenSource cancellationTokenSource;

        /// <summary>
        /// async void so that callers are not blocked. Exceptions inside are swallowed, and
        /// Completed always runs. GenerateThumbnails calls it only while the state is Stopped, so
        /// only one worker loop runs per instance.
        /// </summary>
        private async void Start()
        {
            try
            {
                // A new source per run means a cancellation from an earlier run does not carry
                // over. The state becomes Running before the worker starts, so a second
                // GenerateThumbnails call returns at once.
                this.cancellationTokenSource = new CancellationTokenSource();
                State = RunStates.Running;

                Error = null;
                HasErrors = false;

                await Task.Run(() => { CreateThumbnails(); });
            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                Completed();
            }
        }
        /// <summary>
        /// Calls OnStateChanged and OnComplete directly, without the per-subscriber marshalling or
        /// exception catch of the Raise helpers. Because Start awaits, this runs on the context
        /// Start was called from when that context has a synchronization context.
        /// </summary>
        private void Completed()
        {
            State = RunStates.Stopped;
            if (OnStateChanged != null) OnStateChanged(this, RunState);
            if (OnComplete != null) OnComplete(this);
        }
        /// <summary>
        /// Dequeues files until the queue is empty or a stop is requested. Each file that is not
        /// marked Skip is rendered and delivered through OnNewThumbnail, and the loop waits between
        /// files while paused. An exception ends the whole run after it is reported through
        /// OnError.
        /// </summary>
        private void CreateThumbnails()
        {
            try
            {
                DateTime processingStart = DateTime.Now;
                int i = 0;
                while (true)
                {
                    cThumbnailFile file;
                    // TryDequeue is the only exit for normal completion; files enqueued during the
                    // run are picked up too.
                    if (!_queue.TryDequeue(out file))
                    {
                        break;
                    }
                    _processedFiles.Add(file);
                    if (cancellationTokenSource.IsCancellationRequested)
                        break;

                    i += 1;

                    // Frames are counted for file i before it is processed. For example, a 4 × 4
                    // layout, i = 2 and 8 s elapsed give 32 / 8 = 4 fps; with 5 files queued at
                    // the start, proc = 40.
                    int framesProcessed = LayoutOptions.Columns * LayoutOptions.Rows * i;
                    float proc = (100f / _queueStartCount) * i;
                    TimeSpan et0 = DateTime.Now - processingStart;
                    float fps = (framesProcessed / (float)et0.TotalSeconds);

                    RaiseOnBeforeProcessingFile(CurrentFile, i, _queueStartCount, proc, fps);

                    // Cancellation here ends the worker before the file is rendered; Start's
                    // finally block still runs Completed.
                    if (CurrentFile == null || cancellationTokenSource.IsCancellationRequested)
                        return;
                    if (!CurrentFile.Skip)
                    {
                        string error = "";
                        Logger?.Invoke("[ START ] '" + (CurrentFile?.InputFilePath ?? "Unknown file?") + "'.");
                        Stopwatch sw = Stopwatch.StartNew();
                        Bitmap thumbnail = GenerateThumbnail(CurrentFile, this.BlankDetectionMode, this.LayoutOptions, ref error);
                        sw.Stop();

                        // A stop requested during rendering discards the result before Processed
                        // is set, so a cancelled file does not count as processed.
                        if (CurrentFile == null || cancellationTokenSource.IsCancellationRequested)
                            return;
                        CurrentFile.Processed = true;
                        if (error.Length > 0)
                        {
                            CurrentFile.HasError = true;
                            CurrentFile.Error = error;
                            Logger?.Invoke("[ ERROR ] '" + (CurrentFile?.InputFilePath ?? "Unknown file?") + "':" + error + ".");
                            RaiseOnError(CurrentFile, new System.Exception(error));
                        }

                        // The sheet is delivered even after an error, so a handler can receive a
                        // null bitmap for a failed file.
                        RaiseOnNewThumbnail(thumbnail, CurrentFile, i, _queueStartCount, proc, fps, sw.Elapsed);
                        if (error.Length == 0)
                            Logger?.Invoke("[SUCCESS] '" + (CurrentFile?.InputFilePath ?? "Unknown file?") + "'.");
                    }

                    // Polling every 250 ms holds the worker thread while paused and lets Stop
                    // break the wait without Continue.
                    while (RunState == RunStates.Paused && !cancellationTokenSource.IsCancellationRequested)
                    {
                        System.Threading.Thread.Sleep(250);
                    }

                    if (cancellationTokenSource.IsCancellationRequested)
                        break;
                }
            }
            catch (Exception ex)
            {
                // The catch is outside the loop, so one unexpected exception ends the run instead
                // of skipping to the next file.
                Logger?.Invoke("[ ERROR ] '" + (CurrentFile?.InputFilePath ?? "Unknown file?") + "' (Exception caught) : " + ex.Message + ".");
                RaiseOnError(CurrentFile, ex);
            }
        }
        /// <summary>
        /// Fits the source inside the destination, keeping its aspect. For example, 1920 × 1080
        /// into 300 × 300 gives 300 × 168, since the height is scaled by 300/1920.
        /// </summary>
        private void CalculateAspectRatio(int srcWidth, int srcHeight, int destWidth, int destHeight, ref int retWidth, ref int retHeight)
        {
            float destAspect = (float)destWidth / destHeight;
            float srcAspect = (float)srcWidth / srcHeight;

            if (destAspect < srcAspect)
            {
                retHeight = (int)(((float)destWidth / srcWidth) * srcHeight);
                retWidth = destWidth;
            }
            else
            {
                retWidth = (int)(((float)destHeight / srcHeight) * srcWidth);
                retHeight = destHeight;
            }
        }
        /// <summary>
        /// The comparison is reversed, so the source covers the destination instead. For example,
        /// 1920 × 1080 into 300 × 300 gives 533 × 300.
        /// </summary>
        private void CalculateAspectFitRatio(int srcWidth, int srcHeight, int destWidth, int destHeight, ref int retWidth, ref int retHeight)
        {
            float destAspect = (float)destWidth / destHeight;
            float srcAspect = (float)srcWidth / (float)srcHeight;

            if (destAspect > srcAspect)
            {
                retHeight = (int)(((float)destWidth / srcWidth) * srcHeight);
                retWidth = destWidth;
            }
            else
            {
                retWidth = (int)(((float)destHeight / srcHeight) * srcWidth);
                retHeight = destHeight;
            }
        }
        /// <summary>
        /// Sizes below 1 give "0 bytes", and any exception gives an empty string. The unit is
        /// chosen by powers of 1024, and sizes of 1024⁵ bytes or more return "- -".
        /// </summary>
        private string ConvBytes(long Size)
        {
            if (Size < 1) return "0 bytes";
            try
            {


                double bytes;
                // The scale is the whole part of log base 1024. For example, 5,000,000 gives 2.22,
                // so MB, shown as 4.77 rounded by "#,0" to "5 MB".
                long scale = (long)(Math.Log(Size) / Math.Log(1024));
                switch (scale)
                {
                    case 0:
                        bytes = Size;
                        return bytes.ToString("0") + " bytes";
                    case 1:
                        // Integer division happens before the conversion to double, so KB values
                        // are truncated; for example, 1536 bytes shows as "1 KB".
                        bytes = (Size / 1024);
                        return bytes.ToString("#,0") + " KB";
                    case 2:
                        bytes = ((double)Size / 1024 / 1024);
                        return bytes.ToString("#,0") + " MB";
                    case 3:
                        bytes = ((double)Size / 1024 / 1024 / 1024);
                        return bytes.ToString("#,0") + " GB";
                    case 4:
                        bytes = ((double)Size / 1024 / 1024 / 1024 / 1024);
                        return bytes.ToString("#,0") + " TB";
                    default:
                        return "- -";
                }
            }
            catch
            {
                return "";
            }
        }
    }
}
