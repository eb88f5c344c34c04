/*
 * Pairs an opponent's profile with a replay source: an open stream, a plain replay file path, or a
 * zip file plus an entry name. The constructors that take a stream check its replay header and
 * drop streams that fail.
 */
using System;
using System.IO;
using UnityEngine;

public class OpponentDetails {
	public Profile profile { get; private set; }
	public Stream stream { get; private set; }
	public string replayZipFile { get; private set; }
	public string replayFilename { get; private set; }
	public string name { get; set; }

	public OpponentDetails(Profile profile) {
		this.profile = profile;
		this.name = profile.name;
	}

	public OpponentDetails(Profile profile, Stream stream) : this(profile) {
		this.stream = stream;

		if (!IsStreamValid()) {
			this.stream = null;
			Debug.LogWarning("OpponentDetails: Not a valid stream");
		}
	}

	/// <summary>
	/// The stream is kept only when the blob read succeeds. Otherwise a raw file with a valid
	/// header is remembered by its path, and its stream is closed.
	/// </summary>
	public OpponentDetails(Profile profile, string replayPath) : this(profile) {
		try {
			this.stream = GameSystem.ReadReplayBlobFile(replayPath);
		}
		catch (ICSharpCode.SharpZipLib.Zip.ZipException) {
		}

		if (!IsStreamValid()) {
			if (replayPath != null && File.Exists(replayPath)) {
				this.stream = File.OpenRead(replayPath);
			}

			if (!IsStreamValid()) {
				Debug.LogError("Failed to read replay at path=" + replayPath);
			}
			else {
				this.replayFilename = replayPath;
			}

			if (this.stream != null) {
				this.stream.Close();
				this.stream = null;
			}
		}
	}

	public OpponentDetails(Profile profile, string replayZipFile, string replayFilename) : this(profile) {
		this.replayZipFile = replayZipFile;
		this.replayFilename = replayFilename;
	}

	/// <summary>
	/// Restores the position in finally, so checking never moves the stream.
	/// </summary>
	private bool IsStreamValid() {
		if (this.stream == null) {
			return false;
		}

		long position = this.stream.Position;
		BinaryReader reader = new BinaryReader(this.stream);

		try {
			Replay.Header.ReadHeader(reader);
		}
		catch (Exception ex) {
			Debug.LogWarning(ex);
			return false;
		}
		finally {
			this.stream.Position = position;
		}

		return true;
	}

	public void Rewind() {
		if (stream != null) {
			stream.Seek(0L, SeekOrigin.Begin);
		}
	}
}
