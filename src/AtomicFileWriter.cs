using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Writes go to a temporary file that replaces the target file only when the stream is disposed.
/// </summary>
class AtomicFileWriter : FileStream
{
    private string tempPath;
    private string outputPath;
    private bool failedAtDisposing;
    
    private AtomicFileWriter( string path, string tempPath )
        : base( tempPath, FileMode.Create, FileAccess.Write, FileShare.None )
    {
        this.tempPath = tempPath;
        this.outputPath = path;
    }
    
    /// <summary>
    /// Returns a stream for writing to the temporary replacement of the file before replacing the actual file atomically when disposing.
    /// </summary>
    /// <param name="file"></param>
    /// <returns></returns>
    /// <exception cref="UnauthorizedAccessException">The path is read-only or is a directory.</exception>
    /// <exception cref="FileNotFoundException">The file cannot be found (this exception is likely to be an instance of the more specific DirectoryNotFoundException, which derives from FileNotFoundException).</exception>
    /// <exception cref="PathTooLongException">The specified path, file name, or both exceed the system-defined maximum length.</exception>
    public static AtomicFileWriter Open( string file )
    {
        string folder = Path.GetDirectoryName( file );
        
        // Creates the target's folder if it is missing, so the temporary file can be created next
        // to it.
        if( !Directory.Exists( folder ) ) 
        {
            Directory.CreateDirectory( folder );
        }
        
        return new AtomicFileWriter( file, Paths.AtomicFileFor( file ) );
    }

    // This is just to provide a (hopefully) better chance after an unsuccessful overwrite attempt.
    ~AtomicFileWriter()
    {
        if( failedAtDisposing && File.Exists( tempPath ) && !Paths.ReplaceFile( tempPath, outputPath ) )
        {
            Debug.LogError( "Failed to replace " + outputPath + " with " + tempPath );
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The base stream is closed first so the temporary file is flushed and no longer locked
        // when it replaces the target.
        base.Dispose(disposing);
        
        if( File.Exists( tempPath ) )
            failedAtDisposing = !Paths.ReplaceFile(tempPath, outputPath);
    }
}
