/*
 * Resolves the folders the game reads and writes, mostly beneath Unity's persistent data path, and
 * wraps file operations that log or return false instead of throwing. Getters without the NoCreate
 * suffix pass through MakeSureDirectoryExists, so reading them creates the folder. The NoCreate
 * forms only build the path, which lets DeleteAllUserFiles remove folders without first recreating
 * them. Temporary files live in a Temp folder that CreateTempFile fills with unique names and
 * ClearOldTempFiles prunes by last access time.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using System.Collections.Generic;
using Drasania.Net;

public class Paths
{
    public static string HomePath
    {
        get
        {
            // Unix and MacOSX platform IDs read HOME; any other platform joins the expanded
            // HOMEDRIVE and HOMEPATH variables, so "C:" and "\Users\name" give "C:\Users\name".
            var homePath = (Environment.OSVersion.Platform == PlatformID.Unix ||
                Environment.OSVersion.Platform == PlatformID.MacOSX)
                ? Environment.GetEnvironmentVariable("HOME")
                : Environment.ExpandEnvironmentVariables("%HOMEDRIVE%%HOMEPATH%");
            return homePath;
        }
    }

    public static string AppDataPath
    {
        get { return Application.dataPath; }
    }

    public static string AppTemporaryDataPath 
    {
        get 
        {
            return Application.temporaryCachePath;
        }
    }

    public static Uri AppTemporaryDataUri
    {
        get 
        {
            // A file-scheme URI is built from the temporary cache path, and the path and resulting
            // URI are logged on every read.
            var uriBuilder = new UriBuilder();

            Debug.Log(AppTemporaryDataPath);

            uriBuilder.Scheme = "file";
            uriBuilder.Path = AppTemporaryDataPath;
            Debug.Log(uriBuilder.Uri.ToString());
            Debug.Log(uriBuilder.Uri.AbsoluteUri);

            return uriBuilder.Uri;
        }
    }

    public static string AppContentDataPath
    {
        get 
        { 
            string path;

            // Only the macOS player reads content from an "assets" folder under the persistent
            // data path, made absolute by GetFullPath; every other platform uses the streaming
            // assets folder.
            if(Application.platform == RuntimePlatform.OSXPlayer)
            {
                path = Path.GetFullPath(Path.Combine(Application.persistentDataPath, @"assets/"));
            }
            else
            {
                path = Application.streamingAssetsPath;
            }

            return path; 
        }
    }

    public static string AppContentDataUri
    {
        // The URI is built by plain string concatenation, so the path is not escaped as UriBuilder
        // would escape it.
        get { return "file://" + AppContentDataPath; }
    }

    public static string Combine(params string [] paths)
    {
        // Folds left with Path.Combine, so ("a", "b", "c") becomes Combine(Combine("a", "b"),
        // "c"). A single element is returned as is, and an empty array makes Aggregate throw.
        return paths.Aggregate(Path.Combine);
    }

    public static string DocumentsPath
    {
        get { return Application.persistentDataPath; }
    }

    public static string UserReplaysPath
    {
        get { return MakeSureDirectoryExists(UserReplaysPathNoCreate); }
    }

    public static string UserReplaysPathNoCreate
    {
        get { return Path.Combine(DocumentsPath, "Replays"); }
    }

    public static string QuickplayReplaysPath
    {
        get { return MakeSureDirectoryExists(QuickplayReplaysPathNoCreate); }
    }

    public static string QuickplayReplaysPathNoCreate
    {
        get { return Path.Combine(DocumentsPath, "Quickplay"); }
    }

    public static string DownloadedTracksPath
    {
        get { return MakeSureDirectoryExists(DownloadedTracksPathNoCreate); }
    }

    public static string DownloadedTracksPathNoCreate
    {
        get { return Path.Combine(DocumentsPath, "Tracks"); }
    }

    public static string SocialPicturesPath
    {
        get { return MakeSureDirectoryExists(SocialPicturesPathNoCreate); }
    }

    public static string SocialPicturesPathNoCreate
    {
        // Unlike the other user folders, this one sits under the temporary cache path rather than
        // the persistent data path.
        get { return Path.Combine(AppTemporaryDataPath, "SocialPictures"); }
    }

    public static string AssetBundlesPath
    {
        get { return MakeSureDirectoryExists(Path.Combine(DocumentsPath, "AssetBundles")); }
    }

	/// <summary>
	/// There is no NoCreate form for this folder, so every read creates LocalScores.
	/// </summary>
	public static string LocalScoresPath
	{
		get { return MakeSureDirectoryExists(Path.Combine(DocumentsPath, "LocalScores")); }
	}

    public static string TempPath
    {
        get
        {
            // Each read creates the folder, and CreateDirectory does nothing if it already exists.
            // The trailing slash in "Temp/" leaves a separator at the end, which CreateTempFile
            // relies on when it appends a file name.
            string path = Path.GetFullPath(Path.Combine(Application.persistentDataPath, @"Temp/"));
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public static void ClearOldTempFiles()
    {
        // An exception here, such as from listing the folder, ends the whole sweep with a warning.
        // Failures on single files are logged by DeleteSafely, and the loop goes on.
        try
        {
            var paths = Directory.GetFiles(TempPath);
            foreach (var temp in paths)
            {
                var lastAccessTime = File.GetLastAccessTime(temp);
                // TimeSpan.Days counts whole days only, so a file last accessed 7 days and 23
                // hours ago is kept, and one accessed 8 days ago is deleted.
                if (DateTime.Now.Subtract(lastAccessTime).Days > 7)
                {
                    DeleteSafely(temp);
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("Failed to remove old temp files: " + e);
        }
    }

    public static string CreateTempFile()
    {
        string path = TempPath;
        string file;
        do
        {
            // New UUID names are drawn until none matches an existing file. The file is then
            // created empty and its handle closed, so callers can open it themselves.
            file = path + UUID.Generate(null) + ".tmp";
        } while (File.Exists(file));
        File.Create(file).Close();
        return file;
    }

    /// <summary>
    /// Replaces every platform-invalid path character, plus '|', with '_', so "a|b" becomes "a_b".
    /// Directory separators are valid path characters and stay in place.
    /// </summary>
    public static string RemoveInvalidCharacters(string path)
    {
        string strDest = path;

        //remove all invalid file path characters
        foreach (char c in new List<char>(Path.GetInvalidPathChars()) { '|' })
        {
            strDest = strDest.Replace(c, '_');
        }

        return strDest;
    }

    public static string AtomicFileFor(string path)
    {
        var file = path + ".atomic";
        return file;
    }

    public static bool ReplaceFile(string source, string destination)
    {
        try
        {
            // The destination is deleted first because File.Move throws when the target exists; an
            // exception from either step yields false.
            if (File.Exists(destination))
                File.Delete(destination);
            File.Move(source, destination);
        }
        catch (Exception)
        {
            return false;
        }
        return true;
    }

    public static bool DeleteSafely(string path)
    {
        try
        {
            // A file is tried before a directory, and directories are removed recursively. A path
            // that is neither is left alone and still counts as success.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            else if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }
        catch (Exception e)
        {
            Debug.LogError("Failed to delete \"" + path + "\": " + e);
            return false;
        }
        return true;
    }

    public static string MakeSureDirectoryExists(string path)
    {
        // Returns the path so that getters can create the folder and return it in one expression.
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }
        return path;
    }

    public static void DeleteFilesInFolder(string path)
    {
        if (Directory.Exists(path))
        {
			//delete each file in the path, if any
			foreach(string fileName in Directory.GetFiles(path))
			{
				DeleteSafely(fileName);
			}
        }
    }

	public static void DeleteAllInFolder(string path)
	{
		if (Directory.Exists(path))
		{
			// Files are removed first through DeleteFilesInFolder, then each subdirectory is
			// removed recursively; the folder itself is kept.
			DeleteFilesInFolder(path);

			//delete the subdirectories and files within them
			foreach(string dir in Directory.GetDirectories(path))
			{
				DeleteSafely(dir);
			}
		}
	}

    /// <summary>
    /// Removes each user data folder. The NoCreate paths avoid creating folders just to delete
    /// them, and each failed deletion is logged without stopping the rest.
    /// </summary>
    public static void DeleteAllUserFiles()
    {
		//get directory names
		var jamDirPath = Path.Combine(DocumentsPath, "Jam");
		var progressDirPath = Path.Combine(DocumentsPath, "Progress");
		var cacheDirPath = JamManager.CacheDirectory;

		//delete user data on disk
		DeleteSafely(LocalScoresPath);
		DeleteSafely(jamDirPath);
		DeleteSafely(progressDirPath);
		DeleteSafely(cacheDirPath);
		DeleteSafely(SocialPicturesPathNoCreate);
		DeleteSafely(UserReplaysPathNoCreate);
		DeleteSafely(QuickplayReplaysPathNoCreate);
		DeleteSafely(DownloadedTracksPathNoCreate);
    }

    /// <summary>
    /// A missing source throws. Otherwise the destination is created if needed, files are copied
    /// with overwrite, and each subdirectory is copied by this same method into a same-named folder
    /// beneath the destination.
    /// </summary>
    public static void CopyDirectory(string sourceDirName, string destDirName)
    {
        DirectoryInfo dir = new DirectoryInfo(sourceDirName);

        if (!dir.Exists)
        {
            throw new DirectoryNotFoundException(
                "Source directory does not exist or could not be found: "
                + sourceDirName);
        }

        // Get the subdirectories for the specified directory.
        DirectoryInfo[] dirs = dir.GetDirectories();

        // If the destination directory doesn't exist, create it. 
        MakeSureDirectoryExists(destDirName);

        // Get the files in the directory and copy them to the new location.
        FileInfo[] files = dir.GetFiles();
        foreach (FileInfo file in files)
        {
            string temppath = Path.Combine(destDirName, file.Name);
            file.CopyTo(temppath, true);
        }

        // And make the same thing for each subdirectory
        foreach (DirectoryInfo subdir in dirs)
        {
            string temppath = Path.Combine(destDirName, subdir.Name);
            CopyDirectory(subdir.FullName, temppath);
        }
    }

    public static string GetCachedReplayPath(GameSystem.GameMode gameMode, string boardId, string userId) {
        // Returns null when either id is null or empty. Otherwise both ids are cleaned of invalid
        // characters, so board "b|1" and user "u7" give "replay_b_1_u7.msm2" in the folder for the
        // mode.
        if (string.IsNullOrEmpty(boardId) || string.IsNullOrEmpty(userId)) {
            return null;
        }

        string safeBoardId = RemoveInvalidCharacters(boardId);
        string safeUserId = RemoveInvalidCharacters(userId);
        string folder = GetCachedReplayDirectory(gameMode);
        return Path.Combine(folder, "replay_" + safeBoardId + "_" + safeUserId + ".msm2");
    }

    private static string GetCachedReplayDirectory(GameSystem.GameMode gameMode) {
        // Both Jam modes share JamManager's replay folder; every other mode uses the user replays
        // folder, which is created on access.
        switch (gameMode) {
            case GameSystem.GameMode.Jam:
            case GameSystem.GameMode.GumblerJam:
                return JamManager.ReplayDirectory;
            default:
                return UserReplaysPath;
        }
    }
}
