using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using CALVOBEX.Imageing;

namespace CALVOBEX.Video;

/// <summary>
/// The start: makes the contact sheet of each video in the file or folder given as the only
/// argument, and saves it beside its video as a default cThumbnailOutputFileOptions describes it.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        string path = args.Length == 1 ? args[0] : "";
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            Console.WriteLine(args.Length == 1 ? "Path not found: '" + path + "'." : "Usage: CALVOBEX.exe <video file or folder>");
            return 1;
        }
        var files = new cFileSearcher().SearchFiles(path, cFrameExtractor.supported_video_extensions, true, File.Exists(path));
        if (files.Count == 0)
        {
            Console.WriteLine("No video found in '" + path + "'.");
            return 1;
        }

        var output = new cThumbnailOutputFileOptions();
        string extension = ImageExporter.GetExtensionFromImageFormat(output.OutputFormat.OutputFormat);
        Func<string, string> sheetPath = video => Path.Combine(Path.GetDirectoryName(video),
            (output.IncludeVideoExtension ? Path.GetFileName(video) : Path.GetFileNameWithoutExtension(video)) + extension);

        var creator = new cThumbnailCreator { Logger = Console.WriteLine };
        var complete = new ManualResetEventSlim();
        creator.OnBeforeProcessingFile += (sender, file, index, max, pct, fps) =>
        {
            string sheet = sheetPath(file.InputFilePath);
            file.Skip = !output.OverwriteExistingFiles && File.Exists(sheet);
            if (file.Skip) Console.WriteLine("[ SKIP  ] '" + file.InputFilePath + "': '" + sheet + "' exists.");
        };
        creator.OnNewThumbnail += (sender, thumbnail, file, index, max, pct, fps, elapsed) =>
        {
            if (thumbnail == null) return;
            string err = "";
            string sheet = sheetPath(file.InputFilePath);
            if (ImageExporter.SaveImage(thumbnail, sheet, output.OutputFormat.OutputFormat, output.OutputFormat.CompressionIndex, ref err))
                Console.WriteLine("[ SAVED ] '" + sheet + "'.");
            else
                Console.WriteLine("[ ERROR ] '" + sheet + "': " + err);
        };
        creator.OnComplete += sender => complete.Set();
        creator.GenerateThumbnails(new ConcurrentQueue<cThumbnailFile>(files.Select(a => new cThumbnailFile(a))), false);
        complete.Wait();
        return 0;
    }
}
