/*
 * Exercises folder search and registration keys through their public calls. FileSearcherTests
 * builds a throwaway tree of empty files and checks which paths SearchFiles returns, in what
 * order, and which events fire around the walk. RegistrationTests checks the key hash, key
 * evaluation, and what saving a key does to the registered state.
 */
using System.Collections.Generic;
using System.IO;
using CALVOBEX.Video;
using Xunit;

namespace CALVOBEX.Tests;

public class FileSearcherTests
{
    /// <summary>
    /// Puts a.mp4, notes.txt and README at the top, b.MKV one level down and c.avi two levels down,
    /// all empty so only names and depth matter; the upper-case MKV is still found by the extension
    /// list.
    /// </summary>
    static string Tree()
    {
        string folder = Clips.NewFolder();
        Directory.CreateDirectory(Path.Combine(folder, "sub", "deeper"));
        foreach (string file in new[] { "a.mp4", "notes.txt", "README", Path.Combine("sub", "b.MKV"), Path.Combine("sub", "deeper", "c.avi") })
            File.WriteAllText(Path.Combine(folder, file), "");
        return folder;
    }

    [Fact]
    public void SearchFiles_MatchesThePatternList_InSubfoldersFirst_WithItsEvents()
    {
        string folder = Tree();
        var searcher = new cFileSearcher();
        var events = new List<string>();
        searcher.OnStarted += (root, recursive, pattern) => events.Add("started " + recursive);
        searcher.OnNewFolderFound += path => events.Add("folder " + Path.GetFileName(path));
        searcher.OnNewFileFound += path => events.Add("file " + Path.GetFileName(path));
        searcher.OnCompleted += isSingleFile => events.Add("completed " + isSingleFile);

        // Files in subfolders come out before their parents' files: both folders are reported
        // before any file, and the deepest file leads the list.
        List<string> found = searcher.SearchFiles(folder, cFrameExtractor.supported_video_extensions, true);

        Assert.Equal([Path.Combine(folder, "sub", "deeper", "c.avi"), Path.Combine(folder, "sub", "b.MKV"), Path.Combine(folder, "a.mp4")], found);
        // Completed reports False because the root was searched as a folder, not as a single file.
        Assert.Equal(["started True", "folder sub", "folder deeper", "file c.avi", "file b.MKV", "file a.mp4", "completed False"], events);
    }

    [Fact]
    public void SearchFiles_WithoutRecursion_ForOneFile_ForAnyFile_AndCancelled()
    {
        string folder = Tree();
        var searcher = new cFileSearcher();
        // Without recursion b.MKV in sub is never reached, and the empty entry between the
        // semicolons adds no match.
        Assert.Equal([Path.Combine(folder, "a.mp4")], searcher.SearchFiles(folder, "*.mp4;;*.mkv", false));
        // The fourth argument treats the path as one file: it comes back when it matches a pattern
        // and the list is empty when it does not.
        Assert.Equal([Path.Combine(folder, "a.mp4")], searcher.SearchFiles(Path.Combine(folder, "a.mp4"), "*.mp4", true, true));
        Assert.Empty(searcher.SearchFiles(Path.Combine(folder, "notes.txt"), "*.mp4", true, true));
        // *.* matches all three top-level files, README included though it has no extension.
        Assert.Equal(3, searcher.SearchFiles(folder, "*.*", false).Count);

        // Cancelling from the first file event ends the walk, so only that one file is returned.
        searcher.OnNewFileFound += path => searcher.Cancel();
        Assert.Single(searcher.SearchFiles(folder, "*.*", true));
    }
}

public class RegistrationTests
{
    [Fact]
    public void Registration_RefusesAWrongKeyOrNone_AndASavedWrongKeyLeavesItUnregistered()
    {
        // Pins HashString to a fixed 32-character lowercase hex digest for a known input.
        Assert.Equal("900150983cd24fb0d6963f7d28e17f72", cRegistrationHandler.HashString("abc"));
        // A key that does not belong to the address, a null key or a null address are refused
        // without throwing.
        Assert.False(cRegistrationHandler.EvalKey("user@example.com", "0123-4567-89ab-cdef"));
        Assert.False(cRegistrationHandler.EvalKey("user@example.com", null));
        Assert.False(cRegistrationHandler.EvalKey(null, "0123"));

        // Saving reports success even for a key EvalKey refuses, yet Registered stays false
        // afterwards.
        Assert.True(cRegistrationHandler.SaveRegistration("user@example.com", "0123-4567-89ab-cdef"));
        Assert.False(cRegistrationHandler.Registered);
    }
}
