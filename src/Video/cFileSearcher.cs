/*
 * Gathers file paths from a folder, or from a single file path, and keeps those whose extension
 * matches a semicolon-separated pattern. Events fire as folders and files are found. The public
 * SearchFiles clears the cancel flag, raises OnStarted, runs the recursive FindFiles, then raises
 * OnCompleted and returns the list. FindFiles descends into every subfolder before listing a
 * folder's own files, so deeper files come earlier in the result. Cancel sets a flag that
 * FindFiles checks before each folder and each file. A cancelled search still raises OnCompleted
 * and returns the partial list.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CALVOBEX.Video;

public class cFileSearcher
{
	/// <summary>
	/// Set by Cancel and cleared at the start of every search.
	/// </summary>
	private bool _FileScannerCancel;
    /// <summary>
    /// Only stored so it can be handed back to OnCompleted.
    /// </summary>
    private bool _IsSingleFile;

    public void Cancel()
    {
        this._FileScannerCancel = true;
    }
    public event NewFileFoundDelegate OnNewFileFound;
    public event NewFolderFoundDeletage OnNewFolderFound;
    public event ScannerStartedDelegate OnStarted;
    public event ScannerCompleteDelegate OnCompleted;
    public delegate void NewFileFoundDelegate(string filepath);
    public delegate void NewFolderFoundDeletage(string folderPath);
    public delegate void ScannerCompleteDelegate(bool isSingleFile);
    public delegate void ScannerStartedDelegate(string rootFolder,bool Recursive, string pattern);
    /// <summary>
    /// Search a folder and all subfolders for files matching the given pattern.
    /// Adds all found files to the filelist parameter.
    /// </summary>
    /// <param name="rootFolder">The root folder.</param>
    /// <param name="filelist">The filelist.</param>
    /// <param name="filePattern">File pattern such as "*.MP3".</param>
    /// <param name="recursive">if set to <c>true</c> [recursive].</param>
    private void SearchFiles(string rootFolder, ref List<string> filelist, string filePattern, bool recursive)
	{
        this._FileScannerCancel = false;
        this.FindFiles(rootFolder, ref filelist, filePattern, recursive);

        return;
    }
    public List<string> SearchFiles(string rootFolder, string filePattern, bool recursive, bool IsSingleFile=false)
    {
        this._IsSingleFile = IsSingleFile;
        this._FileScannerCancel = false;
        List<string> retList = new List<string>();
        if (this.OnStarted != null)
        {
            this.OnStarted(rootFolder, recursive, filePattern);
        }
        this.FindFiles(rootFolder, ref retList, filePattern, recursive);
        if (this.OnCompleted != null)
        {
            this.OnCompleted(this._IsSingleFile);
        }
        return retList;
    }
    private void FindFiles(string rootFolder, ref List<string> filelist, string filePattern, bool recursive)
    {
        if (_FileScannerCancel) return;
        string[] subFolders = new string[0];
        // Errors from GetDirectories, such as a missing or inaccessible folder, are swallowed and
        // leave subFolders empty. If rootFolder is a file, or recursive is false, there are no
        // subfolders to visit.
        try
        {
            
            if (System.IO.File.Exists(rootFolder) == false)
            {
                if (recursive)
                {
                    subFolders = System.IO.Directory.GetDirectories(rootFolder);
                }
            }
         }
        catch
        {
        }
        foreach (string subFolder in subFolders)
        {
            if (_FileScannerCancel) return;
            if (File.Exists(rootFolder)==false && OnNewFolderFound != null)
            {
                OnNewFolderFound(subFolder);
            }
            FindFiles(subFolder, ref filelist, filePattern, recursive);
        }
        string[] fileslist = new string[0];
        try
        {
            if (System.IO.File.Exists(rootFolder)==false)
            {
                fileslist = System.IO.Directory.GetFiles(rootFolder, "*.*", System.IO.SearchOption.TopDirectoryOnly);
            }
            else
            {
                // An existing file path is treated as a one-item listing, and it is still filtered
                // by the pattern below.
                fileslist = [rootFolder];
            }
            
        }
        catch (Exception )
        {
            
        }

        foreach (string file in fileslist)
        {
            if (_FileScannerCancel) return;
            // "*.mp4;*.avi" splits into "*.mp4" and "*.avi". An empty pattern string yields no
            // parts, so no file is added.
            string[] parts = filePattern.Split([';'], StringSplitOptions.RemoveEmptyEntries);
            string ext = System.IO.Path.GetExtension(file);
            foreach (string pattern in parts)
            {
                // && binds tighter than ||, so a lone "*", "*.*" or "*." accepts every file.
                // Otherwise the file's extension is compared case-insensitively with the pattern
                // stripped of "*", so "*.MP4" matches ".mp4". Files without an extension match
                // only the lone wildcard. The break adds each file once, even if several patterns
                // match it.
                if (parts.Length==1 && (parts[0].Replace("*.*", "*").Replace(".", "") == "*") || (ext.Length > 0 && ext.ToLower() == pattern.Trim().ToLower().Replace("*", "")))
                {
                    filelist.Add(file);
                    if (OnNewFileFound != null)
                    {
                        OnNewFileFound(file);
                    }
                    break;
                }
            }

        }
    }
    
}
