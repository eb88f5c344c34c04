/*
 * Reads a comma-separated file line by line and splits each line into a string array that the
 * caller supplies. A double quote toggles a mode in which commas count as text. The quotes
 * themselves are dropped.
 */
using System;
using System.IO;
using UnityEngine;

public class CSVReader : IDisposable
{
    private StreamReader reader;
    private bool disposed = false;

    public CSVReader(string path)
    {
        FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read);
        BufferedStream bufferedStream = new BufferedStream(stream);

        reader = new StreamReader(bufferedStream);
    }

    /// <summary>
    /// Returns false at end of file. posts must be sized for the widest line. Slots past the
    /// current line's field count keep values from earlier lines.
    /// </summary>
    public bool ReadNextLine(string[] posts)
    {
        string line = reader.ReadLine();

        if (line == null)
            return false;

        SplitPosts(line, posts);

        return true;
    }

    /// <summary>
    /// Example: a,"b,c",d yields "a", "b,c", "d". The opening quote moves startIndex past itself,
    /// so any text before it in the same field is discarded.
    /// </summary>
    private static void SplitPosts(string text, string[] posts)
    {
        bool inComma = false;
        int postIndex = 0;
        int startIndex = 0;
        int length = 0;

        for (int charIndex = 0; charIndex < text.Length; charIndex++)
        {
            if (text[charIndex] == ',' && !inComma)
            {
                posts[postIndex] = text.Substring(startIndex, length);
                postIndex++;

                startIndex = charIndex + 1;
                length = 0;
            }
            else if (text[charIndex] == '"')
            {
                if (!inComma)
                {
                    startIndex = charIndex + 1;
                    length = 0;
                }

                inComma = !inComma;
            }
            else
            {
                length++;
            }
        }

        // Writes the last field, which has no trailing comma. An empty line still gives posts[0] =
        // "".
        posts[postIndex] = text.Substring(startIndex, length);
        postIndex++;
    }

    public void Close()
    {
        reader.Close();
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!this.disposed)
        {
            if (disposing)
            {
                if (reader != null)
                    reader.Dispose();
            }

            disposed = true;
        }
    }

    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize( this );
    }
}
