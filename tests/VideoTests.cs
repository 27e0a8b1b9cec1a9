/*
 * Runs the program against real clips: Program.Main over folders and files, cThumbnailCreator for
 * single sheets and background batches, and cFrameExtractor for video facts and frame grabs. Batch
 * tests start GenerateThumbnails, which returns before the work ends, then wait on OnComplete
 * through a ManualResetEventSlim with a timeout while steering the run from inside its events with
 * Skip, Pause, Continue and Stop. Extractor tests ask for frames by a position string, either a
 * count in parentheses or a semicolon list of percentages and times, and compare frames by
 * Clips.Signature. Ui stands in for a window whose handlers go through ISynchronizeInvoke.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CALVOBEX.Imageing;
using CALVOBEX.Video;
using Xunit;

namespace CALVOBEX.Tests;

public class StartTests
{
    [Fact]
    public void Start_SavesASheetBesideEachVideo_SkipsThemWhenRunAgain_AndRefusesAMissingPath()
    {
        string folder = Clips.NewFolder();
        Clips.CopyTo(Clips.Test, folder, "a.mp4");
        Clips.CopyTo(Clips.Test, Path.Combine(folder, "sub"), "b.mp4");
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "not a video");
        string[] sheets = [Path.Combine(folder, "a.jpg"), Path.Combine(folder, "sub", "b.jpg")];

        // Exit code 0; each video gets a 1920x1080 JPEG beside it named after the video without
        // its extension, and the text file gets none.
        Assert.Equal(0, Program.Main([folder]));
        foreach (string sheet in sheets)
        {
            using Image image = Image.FromFile(sheet);
            Assert.Equal(ImageFormat.Jpeg, image.RawFormat);
            Assert.Equal(new Size(1920, 1080), image.Size);
        }
        Assert.Equal(2, Directory.GetFiles(folder, "*.jpg", SearchOption.AllDirectories).Length);

        // A second run leaves the existing sheets untouched, shown by unchanged write times, since
        // overwriting is off by default.
        DateTime[] written = sheets.Select(File.GetLastWriteTimeUtc).ToArray();
        Assert.Equal(0, Program.Main([folder]));
        Assert.Equal(written, sheets.Select(File.GetLastWriteTimeUtc).ToArray());

        File.Delete(sheets[0]);
        // A single file path works too and recreates just its own missing sheet.
        Assert.Equal(0, Program.Main([Path.Combine(folder, "a.mp4")]));
        Assert.True(File.Exists(sheets[0]));

        // A missing path, no argument, and a folder holding no videos all give exit code 1.
        Assert.Equal(1, Program.Main([Path.Combine(folder, "missing")]));
        Assert.Equal(1, Program.Main([]));
        Assert.Equal(1, Program.Main([Clips.NewFolder()]));
    }
}

public class ThumbnailCreatorTests
{
    [Fact]
    public void OneFile_OnAFreshCreator_GivesTheDefaultSheetWithTwelveFramesAndThePanel()
    {
        var creator = new cThumbnailCreator();
        int newFrames = 0;
        creator.OnNewFrame += (sender, frame, file, status, fps, pct, seeking, badFrame) => newFrames++;
        string err = "";

        var video = new cThumbnailFile(Clips.Test);
        // The one-argument constructor uses the default layout, four by three frames on 1920x1080.
        using (Bitmap sheet = creator.GenerateThumbnail(video, ref err))
        {
            Assert.Equal("", err);
            Assert.Equal(new Size(1920, 1080), sheet.Size);
            // The panel's border, drawn at the sheet margin.
            Assert.Equal(Color.FromArgb(194, 190, 187), sheet.GetPixel(10, 30));
        }
        // One OnNewFrame per frame of the twelve-frame grid.
        Assert.Equal(12, newFrames);
        // Generating fills the file's VideoInfo, here the clip's 10 s duration.
        Assert.Equal(10, video.VideoInfo.Duration, 1);

        // The out overload also returns the frames with their bitmaps still set; the event count
        // rises by another twelve.
        using (Bitmap sheet = creator.GenerateThumbnail(new cThumbnailFile(Clips.Test), out cFrame[] frames, ref err))
        {
            Assert.NotNull(sheet);
            Assert.Equal(12, frames.Length);
            Assert.All(frames, a => Assert.NotNull(a.Bmp));
        }
        Assert.Equal(24, newFrames);
    }

    [Fact]
    public void OneFile_NotAVideo_GivesNoSheetAndTheReason()
    {
        string err = "";
        // Bad input gives a null sheet and the decoder's message in err, with blank detection and
        // an explicit layout too.
        Assert.Null(new cThumbnailCreator(eBlankFrameDetectionModes.Blanks, new cThumbnailLayout()).GenerateThumbnail(new cThumbnailFile(Clips.NotAVideo), ref err));
        Assert.Contains("Invalid data", err);

        err = "";
        Assert.Null(new cThumbnailCreator().GenerateThumbnail(new cThumbnailFile(Clips.NotAVideo), out cFrame[] frames, ref err));
        // On failure the out frames are null rather than an empty array.
        Assert.Null(frames);
        Assert.Contains("Invalid data", err);
    }

    [Fact]
    public void Batch_RaisesItsEventsForEachFile_SkipsOnRequest_AndReportsErrors()
    {
        string skipped = Clips.CopyTo(Clips.Test, Clips.NewFolder(), "skip.mp4");
        // A good clip, a copy of it to skip, and a file that is not a video, named text.mp4 in the
        // events.
        var files = new List<cThumbnailFile> { new(Clips.Test), new(skipped), new(Clips.NotAVideo) };
        var creator = new cThumbnailCreator(eBlankFrameDetectionModes.None, files, new cThumbnailLayout());
        var events = new List<string>();
        var complete = new ManualResetEventSlim();
        string Name(cThumbnailFile file) => Path.GetFileName(file.InputFilePath);
        creator.OnBeforeProcessingFile += (sender, file, index, max, pct, fps) =>
        {
            // Setting Skip inside OnBeforeProcessingFile drops the file: the copy gets its before
            // event and nothing else.
            file.Skip = file.InputFilePath == skipped;
            events.Add("before " + Name(file) + " " + index + "/" + max);
        };
        creator.OnVideoFileBeginProcess += (sender, file) => events.Add("begin " + Name(file));
        // Frames?.Length and thumbnail?.Width print empty for the failed file, which still gets
        // extracted, error and sheet events carrying nulls.
        creator.OnCompleteExtractingFrames += (sender, info) => events.Add("extracted " + Path.GetFileName(info.File) + " " + info.Frames?.Length);
        var log = new List<string>();
        creator.Logger = log.Add;
        creator.OnError += (sender, file, exception) => events.Add("error " + Name(file));
        creator.OnNewThumbnail += (sender, thumbnail, file, index, max, pct, fps, elapsed) => events.Add("sheet " + Name(file) + " " + thumbnail?.Width);
        creator.OnStateChanged += (sender, state) => events.Add("state " + state);
        creator.OnComplete += sender => complete.Set();

        // False is the deinterlace flag, as the deinterlace test shows by passing true.
        creator.GenerateThumbnails(false);

        Assert.True(complete.Wait(120000));
        // Indexes are 1-based over the queue of three, and the run ends with a Stopped state
        // change.
        Assert.Equal(new[]
        {
            "before test.mp4 1/3", "begin test.mp4", "extracted test.mp4 12", "sheet test.mp4 1920",
            "before skip.mp4 2/3",
            "before text.mp4 3/3", "begin text.mp4", "extracted  ", "error text.mp4", "sheet text.mp4 ",
            "state Stopped",
        }, events);
        // All three are counted and listed as processed, yet only the first is marked Processed;
        // CurrentFile stays on the last file after the run.
        Assert.Equal(3, creator.QueueStartCount);
        Assert.Equal(files, creator.ProcessedFiles);
        Assert.Same(files[2], creator.CurrentFile);
        Assert.True(files[0].Processed);
        Assert.False(files[1].Processed);
        Assert.True(files[2].HasError);
        Assert.True(creator.HasErrors);
        Assert.Contains("Invalid data", creator.Error);
        // Only the good clip logs a success line, quoting its path.
        Assert.Equal(["[SUCCESS] '" + Clips.Test + "'."], log.FindAll(a => a.StartsWith("[SUCCESS]")));
    }

    [Fact]
    public void Batch_DeliversASheetFinishedDuringAPause_AndIgnoresASecondStartWhileRunning()
    {
        var creator = new cThumbnailCreator();
        var sheets = new List<string>();
        int completes = 0;
        var sheet = new ManualResetEventSlim();
        var complete = new ManualResetEventSlim();
        // Pausing right after extraction still lets that file's sheet be built and delivered while
        // the state reads Paused; OnComplete waits for Continue.
        creator.OnCompleteExtractingFrames += (sender, info) => creator.Pause();
        creator.OnNewThumbnail += (sender, thumbnail, file, index, max, pct, fps, elapsed) =>
        {
            sheets.Add(Path.GetFileName(file.InputFilePath));
            sheet.Set();
        };
        creator.OnComplete += sender =>
        {
            completes++;
            complete.Set();
        };
        var first = new cThumbnailFile(Clips.Test);

        creator.GenerateThumbnails(new ConcurrentQueue<cThumbnailFile>([first]), false);
        // A second call while a run is going is ignored: the BlackStart clip never gets a sheet.
        creator.GenerateThumbnails(new ConcurrentQueue<cThumbnailFile>([new cThumbnailFile(Clips.BlackStart)]), false);

        Assert.True(sheet.Wait(30000));
        Assert.Equal(cThumbnailCreator.RunStates.Paused, creator.State);
        Assert.False(complete.IsSet);
        creator.Continue();
        Assert.True(complete.Wait(30000));
        Assert.Equal(["test.mp4"], sheets);
        Assert.Equal([first], creator.ProcessedFiles);
        // OnComplete fires once, for the run that actually started.
        Assert.Equal(1, completes);
    }

    [Fact]
    public void Batch_PausesWithinAFile_Continues_AndStops()
    {
        var creator = new cThumbnailCreator();
        int frames = 0, sheets = 0;
        var paused = new ManualResetEventSlim();
        var complete = new ManualResetEventSlim();
        creator.OnNewFrame += (sender, frame, file, status, fps, pct, seeking, badFrame) =>
        {
            // Interlocked because the frame event is raised from the batch's worker thread while
            // the test thread reads the count.
            if (Interlocked.Increment(ref frames) == 1)
            {
                creator.Pause();
                paused.Set();
            }
        };
        creator.OnNewThumbnail += (sender, thumbnail, file, index, max, pct, fps, elapsed) =>
        {
            sheets++;
            // Stopping from the first sheet ends the batch before the second and third clips
            // start.
            creator.Stop();
        };
        creator.OnComplete += sender => complete.Set();

        creator.GenerateThumbnails(new ConcurrentQueue<cThumbnailFile>(Enumerable.Range(0, 3).Select(a => new cThumbnailFile(Clips.Test))), false);

        Assert.True(paused.Wait(60000));
        // Waiting 1.5 s while paused shows no further frames arrive, so a pause halts extraction
        // inside a file, not just between files.
        Thread.Sleep(1500);
        Assert.Equal(1, frames);
        Assert.Equal(cThumbnailCreator.RunStates.Paused, creator.State);
        creator.Continue();
        Assert.True(complete.Wait(120000));
        // The rest of the first file's twelve frames arrive after Continue.
        Assert.Equal(12, frames);
        Assert.Equal(1, sheets);
        Assert.Single(creator.ProcessedFiles);
        Assert.Equal(cThumbnailCreator.RunStates.Stopped, creator.State);
    }

    [Fact]
    public void Batch_WithDeInterlace_HandsTheFlagToTheExtractor()
    {
        var creator = new cThumbnailCreator();
        // A one by one grid gives one frame per run, so combing gets exactly one value from each.
        creator.LayoutOptions.Columns = 1;
        creator.LayoutOptions.Rows = 1;
        var combing = new List<double>();
        var complete = new ManualResetEventSlim();
        creator.OnNewFrame += (sender, frame, file, status, fps, pct, seeking, badFrame) => combing.Add(Clips.Combing(frame.Bmp));
        creator.OnComplete += sender => complete.Set();

        // The first run deinterlaces; the second, without it, is the combed reference.
        creator.GenerateThumbnails(new ConcurrentQueue<cThumbnailFile>([new cThumbnailFile(Clips.Interlaced)]), true);
        Assert.True(complete.Wait(60000));
        complete.Reset();
        creator.GenerateThumbnails(new ConcurrentQueue<cThumbnailFile>([new cThumbnailFile(Clips.Interlaced)]), false);
        Assert.True(complete.Wait(60000));

        Assert.Equal(2, combing.Count);
        // The deinterlaced frame must show under a third of the combing of the plain one.
        Assert.True(combing[0] < combing[1] / 3, string.Join(" ", combing));
    }
}

public class FrameExtractorTests
{
    /// <summary>
    /// A fresh extractor is built unless one is passed, so events and settings only come from an
    /// extractor the caller supplied.
    /// </summary>
    static cFrame[] Extract(string clip, string position, ref string error, cFrameExtractor extractor = null, eBlankFrameDetectionModes mode = eBlankFrameDetectionModes.None, CancellationToken token = default)
        => (extractor ?? new cFrameExtractor(false)).GetFramesArrayFFmpeg(clip, position, ref error, null, token, mode);

    [Fact]
    public void VideoInfo_GivesTheClipsFacts_AndForANonVideoNullWithTheReason()
    {
        cVideoInfo info = cFrameExtractor.GetVideoInfoFFmpeg(Clips.Test, out string error);
        Assert.Equal("", error);
        Assert.Equal(10, info.Duration, 1);
        Assert.Equal(new Size(320, 240), info.FrameSize);
        Assert.Equal(25, info.FrameRate, 2);
        Assert.Equal("h264", info.VideoCodec);
        Assert.Equal("aac", info.AudioCodec);
        Assert.InRange(info.VideoKbps, 1, 1000);
        Assert.InRange(info.AudioKbps, 30, 200);
        Assert.Equal(new FileInfo(Clips.Test).Length, info.FileSize);
        Assert.Equal(Clips.Test, info.File);

        Assert.Null(cFrameExtractor.GetVideoInfoFFmpeg(Clips.NotAVideo, out error));
        Assert.Contains("Invalid data found when processing input", error);
        Assert.Null(cFrameExtractor.GetVideoInfoFFmpeg(Clips.NotAVideo + ".missing", out error));
        Assert.Contains("No such file", error);
    }

    [Fact]
    public void EvenlySpacedFrames_ComeFromTwentyFortySixtyAndEightyPercent_WithTheirEvents()
    {
        var extractor = new cFrameExtractor(false);
        var newFrames = new List<int>();
        int progress = 0;
        extractor.NewFrame += (frame, file, status, fps, pct, seeking, badFrame) => newFrames.Add(frame.FrameNumber);
        extractor.ProgressChanged += (file, status, curFrame, totalFrames, fps, pct) => progress++;
        Ui[] windows = [new(), new()];
        foreach (Ui window in windows)
        {
            extractor.NewFrame += window.OnNewFrame;
            extractor.ProgressChanged += window.OnProgressChanged;
        }
        string error = "";

        // (4) spaces frames at 20, 40, 60 and 80 % of the 10 s clip, which is 2, 4, 6 and 8 s.
        cFrame[] frames = Extract(Clips.Test, "(4)", ref error, extractor);

        Assert.Equal("", error);
        Assert.Equal(["00:00:02", "00:00:04", "00:00:06", "00:00:08"], frames.Select(a => a.Time.time));
        Assert.Equal([2000, 4000, 6000, 8000], frames.Select(a => a.Time.millisecond));
        Assert.All(frames, a => Assert.Equal(new Size(320, 240), a.Bmp.Size));
        Assert.All(frames, a => Assert.Equal(4, a.TotalFrames));
        // Four different signatures show each frame came from its own position.
        Assert.Equal(4, frames.Select(a => Clips.Signature(a.Bmp)).Distinct().Count());
        Assert.Equal([1, 2, 3, 4], newFrames);
        // Five progress reports arrive for four frames.
        Assert.Equal(5, progress);
        Assert.All(windows, a => Assert.Equal((4, 5), (a.Frames, a.Progress)));
        // The extractor keeps the facts of the clip it last read.
        Assert.Equal(10, extractor.LastVideoInfo.Duration, 1);
    }

    [Fact]
    public void PositionList_GivesEachListedPositionsFrame()
    {
        string error = "";
        // Percentages and times mix in one list: 10 % of 10 s is 1 s.
        cFrame[] listed = Extract(Clips.Test, "10%;00:00:05", ref error);
        Assert.Equal("", error);
        Assert.Equal(["00:00:01", "00:00:05"], listed.Select(a => a.Time.time));

        // "(9)" seeks 10 %, 20 % ... 90 % of the clip: 1 s is its first frame and 5 s its fifth.
        cFrame[] spaced = Extract(Clips.Test, "(9)", ref error);
        Assert.Equal(Clips.Signature(spaced[0].Bmp), Clips.Signature(listed[0].Bmp));
        Assert.Equal(Clips.Signature(spaced[4].Bmp), Clips.Signature(listed[1].Bmp));
    }

    [Fact]
    public void BlankDetection_ReplacesABlackFrameWithOneFromFurtherOn()
    {
        string error = "";
        cFrame[] plain = Extract(Clips.BlackStart, "(4)", ref error);
        // Without detection the first of four frames in this clip is blank.
        Assert.True(plain[0].Bmp.IsBlank(out _, eBlankFrameDetectionModes.Blanks));

        var extractor = new cFrameExtractor(false);
        bool sought = false;
        // The seeking flag on any frame shows the extractor moved on to look for a non-blank
        // frame.
        extractor.NewFrame += (frame, file, status, fps, pct, seeking, badFrame) => sought |= seeking;
        cFrame[] searched = Extract(Clips.BlackStart, "(4)", ref error, extractor, eBlankFrameDetectionModes.Blanks);

        Assert.Equal("", error);
        Assert.True(sought);
        Assert.False(searched[0].Bmp.IsBlank(out _, eBlankFrameDetectionModes.Blanks));
        // The replacement comes from further into the clip than 2 s.
        Assert.True(TimeSpan.Parse(searched[0].Time.time) > TimeSpan.FromSeconds(2));
        // Only the blank frame is replaced; the second still matches the plain run.
        Assert.Equal(Clips.Signature(plain[1].Bmp), Clips.Signature(searched[1].Bmp));
    }

    [Fact]
    public void DeInterlace_RemovesTheCombing_WhichIsThereWithoutIt()
    {
        string error = "";
        cFrame[] combed = Extract(Clips.Interlaced, "(1)", ref error);
        cFrame[] deinterlaced = Extract(Clips.Interlaced, "(1)", ref error, new cFrameExtractor(false) { DeInterlace = true });

        Assert.Equal("", error);
        // The plain frame's combing measure is above 20, and the message shows its value on
        // failure.
        Assert.True(Clips.Combing(combed[0].Bmp) > 20, Clips.Combing(combed[0].Bmp).ToString());
        Assert.True(Clips.Combing(deinterlaced[0].Bmp) < Clips.Combing(combed[0].Bmp) / 3);
        // Deinterlacing keeps the frame size.
        Assert.Equal(combed[0].Bmp.Size, deinterlaced[0].Bmp.Size);
    }

    [Fact]
    public void PauseAndCancel_StopBetweenFrames_AndReturnTheFramesSoFar()
    {
        var extractor = new cFrameExtractor(false) { ThreadPauseDelay = 50 };
        var cancel = new CancellationTokenSource();
        int framesWhilePaused = -1, frames = 0;
        extractor.NewFrame += (frame, file, status, fps, pct, seeking, badFrame) =>
        {
            // Only the first frame pauses the extractor and, 700 ms later, records the frame count
            // and cancels; later frames return early.
            if (++frames > 1) return;
            extractor.ThreadPaused = true;
            Task.Delay(700).ContinueWith(_ =>
            {
                framesWhilePaused = frames;
                cancel.Cancel();
            });
        };
        string error = "";

        cFrame[] result = Extract(Clips.Test, "(4)", ref error, extractor, token: cancel.Token);

        // A count of 1 proves no frame arrived while paused, and cancelling also ends the paused
        // wait.
        Assert.Equal(1, framesWhilePaused);
        // The result keeps its full length of four, with null slots for frames never taken.
        Assert.Equal(4, result.Length);
        Assert.NotNull(result[0].Bmp);
        Assert.Null(result[1]);
    }

    [Fact]
    public void NotAVideo_GivesNoFramesAndTheReason()
    {
        string error = "";
        // Bad input gives null frames and the decoder's message in error.
        Assert.Null(Extract(Clips.NotAVideo, "(4)", ref error));
        Assert.Contains("Invalid data found when processing input", error);
    }
}

/// <summary>A window whose handlers must be invoked through it, as a form's are from another thread.</summary>
class Ui : System.ComponentModel.ISynchronizeInvoke
{
    /// <summary>
    /// Counters raised by the handlers below, one per call.
    /// </summary>
    public int Frames, Progress;
    public void OnNewFrame(cFrame frame, string file, string status, float fps, float pct, bool seeking, bool badFrame) => Frames++;
    public void OnProgressChanged(string file, string status, int curFrame, int totalFrames, float fps, float pct) => Progress++;
    /// <summary>
    /// Always true, so any caller that checks it goes through Invoke, which here runs the handler
    /// at once on the calling thread.
    /// </summary>
    public bool InvokeRequired => true;
    public object Invoke(Delegate method, object[] args) => method.DynamicInvoke(args);
    /// <summary>
    /// Asynchronous calls are refused, so only synchronous delivery reaches the counters.
    /// </summary>
    public IAsyncResult BeginInvoke(Delegate method, object[] args) => throw new NotSupportedException();
    public object EndInvoke(IAsyncResult result) => throw new NotSupportedException();
}
