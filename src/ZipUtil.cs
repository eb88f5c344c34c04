using System.IO;
using ICSharpCode.SharpZipLib.Core;
using UnityEngine;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

public static class ZipUtil
{
	public class StreamSource : IStaticDataSource
	{
		private Stream stream;

		public StreamSource(Stream stream)
		{
			this.stream = stream;
		}

		public Stream GetSource()
		{
			return stream;
		}
	}

    public static void PackFile(string inputFilePath, string outputFilePath)
    {
        using (FileStream inputFile = File.OpenRead(inputFilePath))
		{
            using (FileStream outputFile = File.Open(outputFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
			{
                PackFile(Path.GetFileName(inputFilePath), inputFile, outputFile);
			}
		}
    }

	public static void PackFile(string fileName, Stream input, Stream output)
	{
        PackFile(fileName, input, output, (int)input.Length);
	}

    public static void PackFile(string fileName, Stream input, Stream output, int inputLength)
    {
        // The buffer is presized to the input length; a compressed stream is usually no larger.
        using (MemoryStream packedMemoryStream = new MemoryStream(inputLength))
        {
            Compress (fileName, input, packedMemoryStream, inputLength);
            // The stream must be rewound, or the encryption step would read from the end and write
            // nothing.
            packedMemoryStream.Seek(0, SeekOrigin.Begin);
            SecurityUtil.FastEncrypt(packedMemoryStream, output);
        }
    }

	public static bool AppendZip(string fileName, Stream input, string zipPath)
	{
		string tempFileName = null;
		bool decrypted = false;
		try
		{
			byte[] buffer = new byte[4096];
			
			// Write to a different file to avoid read/write file contention
			tempFileName = Paths.CreateTempFile();
			// This writes to a temp file because the source zip is still being read.
			using (ZipOutputStream zipOut = new ZipOutputStream(File.OpenWrite(tempFileName)))
			{
				// This uses store-only mode, whereas DeleteZipEntry recompresses at level 9.
				zipOut.SetLevel(0); // 0 = store only, 9 = max compression, no easy way to specify -1
				zipOut.Password = SecurityUtil.GetPassword();

				// Copy entries from old zip
				if (File.Exists(zipPath))
				{
					// The archive on disk is decrypted in place before reading; it is encrypted
					// again after the move, or in the catch block if an exception occurs in
					// between.
					SecurityUtil.FastDecrypt(zipPath);
					decrypted = true;
					using (FileStream zipStream = File.OpenRead(zipPath))
					{
						ZipFile zipFile = new ZipFile(zipStream);
						zipFile.IsStreamOwner = false;
						zipFile.Password = SecurityUtil.GetPassword();
						foreach (ZipEntry entry in zipFile)
						{
							if (!entry.IsFile) continue;
							string newEntryName = entry.Name;
							// Skips an existing entry of the same name so that the new entry
							// replaces it, with no duplicate.
							if (newEntryName == fileName) continue;
							var entryStream = zipFile.GetInputStream(entry);
							var newEntry = new ZipEntry(newEntryName);
							newEntry.DateTime = entry.DateTime;
							newEntry.Size = entry.Size;
							zipOut.PutNextEntry(newEntry);
							StreamUtils.Copy(entryStream, zipOut, buffer);
							zipOut.CloseEntry();
						}
					}
				}

				// Add new entry
				var zipNewEntry = new ZipEntry(fileName);
				zipNewEntry.DateTime = DateTime.UtcNow;
				zipNewEntry.Size = input.Length;
				
				zipOut.PutNextEntry(zipNewEntry);
				StreamUtils.Copy(input, zipOut, buffer);
				zipOut.CloseEntry();
				
			}

			// Move new zip to target location
			File.Delete(zipPath);
			File.Move(tempFileName, zipPath);

			SecurityUtil.FastEncrypt(zipPath);

			return true;
		}
		catch (Exception e)
		{
			Debug.LogException(e);
			if (decrypted && File.Exists(zipPath))
				SecurityUtil.FastEncrypt(zipPath);
			if (tempFileName != null && File.Exists(tempFileName))
				File.Delete(tempFileName);
			return false;
		}
	}

	public static bool DeleteZipEntry(string fileName, string zipPath)
	{
		string tempFileName = null;
		bool decrypted = false;
		try
		{
			byte[] buffer = new byte[4096];
			
			// Write to a different file to avoid read/write file contention
			tempFileName = Paths.CreateTempFile();
			using (ZipOutputStream zipOut = new ZipOutputStream(File.OpenWrite(tempFileName)))
			{
				zipOut.SetLevel(9); // 0 = store only, 9 = max compression, no easy way to specify -1
				zipOut.Password = SecurityUtil.GetPassword();

				// Copy entries from old zip
				if (File.Exists(zipPath))
				{
					SecurityUtil.FastDecrypt(zipPath);
					decrypted = true;
					using (FileStream zipStream = File.OpenRead(zipPath))
					{
						ZipFile zipFile = new ZipFile(zipStream);
						zipFile.IsStreamOwner = false;
						zipFile.Password = SecurityUtil.GetPassword();
						foreach (ZipEntry entry in zipFile)
						{
							if (!entry.IsFile) continue;
							string newEntryName = entry.Name;
							if (newEntryName == fileName) continue; // Ignore the file we want to remove
							var entryStream = zipFile.GetInputStream(entry);
							var newEntry = new ZipEntry(newEntryName);
							newEntry.DateTime = entry.DateTime;
							newEntry.Size = entry.Size;
							zipOut.PutNextEntry(newEntry);
							StreamUtils.Copy(entryStream, zipOut, buffer);
							zipOut.CloseEntry();
						}
					}
				}
			}

			// Move new zip to target location
			File.Delete(zipPath);
			File.Move(tempFileName, zipPath);

			SecurityUtil.FastEncrypt(zipPath);

			return true;
		}
		catch (Exception e)
		{
			Debug.LogException(e);
			if (decrypted && File.Exists(zipPath))
				SecurityUtil.FastEncrypt(zipPath);
			if (tempFileName != null && File.Exists(tempFileName))
				File.Delete(tempFileName);
			return false;
		}
	}

	public static void UnpackFile(string packedFileName, string inputFilePath, string outputFilePath)
	{
		using (FileStream inputFile = File.OpenRead(inputFilePath))
		{
			using (FileStream outputFile = File.Create(outputFilePath))
			{
                UnpackFile(packedFileName, inputFile, outputFile, true);
			}
		}
    }

	public static bool UnpackFile(string packedFileName, Stream input, Stream output, bool throwExceptions = false)
	{
		try
		{
			using (MemoryStream unpackedMemoryStream = new MemoryStream((int)input.Length))
			{
                SecurityUtil.FastDecrypt(input, unpackedMemoryStream);
				unpackedMemoryStream.Seek(0, SeekOrigin.Begin);
				return Decompress(packedFileName, unpackedMemoryStream, output, throwExceptions);
			}
		}
		catch (Exception e)
		{
			if(throwExceptions)
			{
				throw e;
			}
			else
			{
				Debug.LogException(e);
				return false;
			}
		}
	}	

	public static void Compress(string name, Stream inStream, Stream outStream, int inputLength)
	{
		using (ZipOutputStream zipOut = new ZipOutputStream(outStream))
		{
			// Write out the data password protected
			zipOut.Password = SecurityUtil.GetPassword();
			zipOut.SetLevel(9);
			// The caller's stream stays open so that it can be rewound and encrypted afterwards.
			zipOut.IsStreamOwner = false;
			ZipEntry newEntry = new ZipEntry(name);
			newEntry.CompressionMethod = CompressionMethod.Deflated;
			zipOut.PutNextEntry(newEntry);

			const int bufferSize = 4096 * 100;

			// Transfer the file
			byte[] buffer = new byte[bufferSize];
			int length;
			int sum = 0;
			// At most inputLength bytes are read, even when the stream holds more; a length of 0
			// writes an empty entry.
			int remaining = Mathf.Min(buffer.Length, inputLength - sum);
			while(remaining > 0 && (length = inStream.Read(buffer, 0, remaining)) != 0)
			{
				zipOut.Write(buffer, 0, length);
				sum += length;
				remaining = Mathf.Min(buffer.Length, inputLength - sum);
			}

			zipOut.Finish();
			zipOut.Close();
		}
	}

	public static bool Compress(string zipFile, string fileToCompress)
	{
		bool zipFileExisted = File.Exists(zipFile);

		if(!File.Exists(fileToCompress))
			return false;

		using (var memoryStreamTmp = new MemoryStream())
		{
			if(zipFileExisted)
			{
				using (var zipIn = File.Open(zipFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					SecurityUtil.FastDecrypt(zipIn, memoryStreamTmp);
					// Rewinds so that ZipFile reads the decrypted archive from its start.
					memoryStreamTmp.Position = 0;
				}
			}

			string shortFileName = Path.GetFileName (fileToCompress);
			DateTime fileWriteTime = File.GetLastWriteTimeUtc (fileToCompress);
			bool needsSaving = false;
			try 
			{
				// Create a temporary memory zip
				using (ZipFile memoryZipFile = zipFileExisted ? new ZipFile(memoryStreamTmp) : ZipFile.Create(memoryStreamTmp))
				{
					var entry = memoryZipFile.GetEntry (shortFileName);
					memoryZipFile.IsStreamOwner = false;

					var entryExists = false;
					var doUpdate = true;
					if (entry != null) 
					{
						// Check if the file on disk is the same
						if (entry.DateTime.ToUniversalTime() > fileWriteTime)
						{
							doUpdate = false; // Nothing new to write
						}
						else
						{
							entryExists = true;
						}
					}

					if (doUpdate)
					{
						memoryZipFile.BeginUpdate ();
						// The entry is removed first, so the Add does not leave two entries with
						// the same name.
						if (entryExists) memoryZipFile.Delete (shortFileName);
						memoryZipFile.Add (fileToCompress, shortFileName);
						memoryZipFile.CommitUpdate ();
						needsSaving = true;
					}
				}
			} 
			catch (Exception e) 
			{
				// Zip file can be corrupted for some reason when saving, delete it to avoid further exceptions
				Debug.LogException(e);
				// On any failure the whole archive is deleted, which loses every other entry in
				// it.
				File.Delete(zipFile);
				return false;
			}

			// Save the new zip

			memoryStreamTmp.Position = 0;
			if(needsSaving)
			{
				using (var streamOutput = File.Open(zipFile, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
				{
					// Encrypt the file and save it
					SecurityUtil.FastEncrypt(memoryStreamTmp, streamOutput);
				}
			}
		}


		return true;
	}

	/// <summary>
	/// Decompress with a name of the file
	/// </summary>
	/// <param name="name">Name of the inner zip file, full path</param>
	/// <param name="inStream">Stream containing compressed data</param>
	/// <param name="outStream">Stream to decompress the data to</param>
	public static bool Decompress(string name, Stream inStream, Stream outStream, bool throwExceptions = false)
	{
		try
		{
			// read entries in the zip file
			using (var zipInput = new ZipInputStream(inStream))
			{
				zipInput.Password = SecurityUtil.GetPassword();
				zipInput.IsStreamOwner = false;
				ZipEntry entry;
				// A linear scan over entries; only the first entry with a matching name is
				// extracted.
				while((entry = zipInput.GetNextEntry()) != null)
				{
					// find and decompress the required file
					if (name.Equals(entry.Name))
					{
						byte[] buffer = new byte[4096];
						int size = 0;
						while ((size = zipInput.Read(buffer, 0, buffer.Length)) != 0)
						{
							outStream.Write(buffer, 0, size); 
						}
						// The output has been written but not rewound; the caller has to seek
						// before reading.
						return true;
					}
				}
			}

			// Error if not found
			var message = "Zip decompress failed. No entry found with name \"" + name + "\".";
			if(throwExceptions)
			{
				throw new Exception(message);
			}
			else
			{
				return false;
			}
		}
		catch (Exception e)
		{
			if(throwExceptions)
			{
				throw e;
			}
			else
			{
				Debug.LogException(e);
				return false;
			}
		}
	}

	/// <summary>
	/// Gets packed file size
	/// </summary>
	/// <returns>Packed file size on the disk in bytes, or -1 if file does not exist.</returns>
	/// <param name="name">Name.</param>
	/// <param name="inStream">In stream.</param>
	/// <param name="isEncrypted">If set to <c>true</c> is encrypted.</param>
	public static long GetFileSize(string name, Stream inStream, bool isEncrypted)
	{
		Stream source = inStream;

		// Decrypt the stream
		long originalPosition = inStream.Position;
		if(isEncrypted)
		{
			source = new MemoryStream((int)inStream.Length);
			SecurityUtil.FastDecrypt(inStream, source);
			// Restores the caller's stream position, which the decryption moved.
			inStream.Seek(originalPosition, SeekOrigin.Begin);
			source.Seek(0, SeekOrigin.Begin);
		}
		
		// Find the zip stream in the archive
		
		using (var zipInput = new ZipInputStream(source))
		{
			zipInput.Password = SecurityUtil.GetPassword();
			zipInput.IsStreamOwner = false;
			ZipEntry entry;
			while((entry = zipInput.GetNextEntry()) != null)
			{
				// find and decompress the required file
				if (name.Equals(entry.Name))
				{
					// This does not decompress the stream, it just returns the original size of the stream
						return entry.Size;
				}
			}
		}

		if(isEncrypted)
		{
			source.Dispose();
		}

		return -1;
	}

	public static long GetCRC32(string zipfile, string file)
	{
		// Find the zip stream in the archive

		
		using (ZipFile zf = new ZipFile(zipfile))
		{
			var zipEntry = zf.GetEntry(file);

			if(zipEntry!=null)
			{
				return zipEntry.Crc;
			}
		}
		
		// 0 also means the entry was not found, so it cannot be told apart from a real CRC of 0.
		return 0;
	}

    public static void SaveJSONEncrypted(Dictionary<string, object> dictionary, string path)
    {
        if (DebugSettings.instance.useRawUserFiles )
        {
            // Raw debug mode swaps the .ms extension for .json and stores plain JSON without
            // packing.
            path = path.Replace(".ms", ".json");
            JSON.SaveToFile(path, dictionary);
            return;
        }
        
        using (MemoryStream memoryStream = new MemoryStream())
        {
			JSON.SaveToStream(memoryStream, dictionary);
			memoryStream.Seek(0, SeekOrigin.Begin);

            // All packed saves use the same inner entry name, "data", which the loader looks for.
            using (var outputFile = AtomicFileWriter.Open(path))
            {
                PackFile("data", memoryStream, outputFile);
            }
        }
    }

	public static void SaveJSONEncrypted(string jsonString, string path)
	{
		if (DebugSettings.instance.useRawUserFiles )
		{
			path = path.Replace(".ms", ".json");
			JSON.SaveToFile(path, jsonString);
			return;
		}

		using (MemoryStream memoryStream = new MemoryStream())
		{
			JSON.SaveToStream(memoryStream, jsonString);
			memoryStream.Seek(0, SeekOrigin.Begin);
			
			using (var outputFile = AtomicFileWriter.Open(path))
			{
				PackFile("data", memoryStream, outputFile);
			}
		}
	}

    public static Dictionary<string, object> LoadJSONEncrypted(string path)
    {
		// Bundled content under AppContentDataPath is always read packed, even in raw mode.
		if (DebugSettings.instance.useRawUserFiles && !path.Contains(Paths.AppContentDataPath))
        {
            path = path.Replace(".ms", ".json");
            var dictionary = JSON.LoadFromFile(path);
            return dictionary;
		}

        using (MemoryStream memoryStream = new MemoryStream())
        {
            using (var inputFile = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Passing true makes unpack errors throw, so a failure never returns an empty
                // dictionary.
                if (!UnpackFile("data", inputFile, memoryStream, true))
                {
                    throw new Exception("Failed to unpack json file " + path);
                }
                memoryStream.Seek(0, SeekOrigin.Begin);

                var dictionary = JSON.LoadFromStream(memoryStream);
                if (dictionary == null)
                    throw new Exception("Bad json in file " + path);

                return dictionary;
            }
        }
    }

	public static bool FileExists(string path)
	{
		if (DebugSettings.instance.useRawUserFiles )
		{
			path = path.Replace(".ms", ".json");
		}
		
		return File.Exists(path);
	}
}
