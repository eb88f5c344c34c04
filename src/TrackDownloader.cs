using System;
using System.Collections.Generic;
using System.IO;
using Drasania.Net;
using UnityEngine;

/// <summary>
/// Downloads track files that are not on the device yet: career tracks as zips from the content
/// server, jam tracks from the game server, premium tracks from a given url. Several downloads may
/// run at once; the owner calls Poll every frame and the callbacks run from inside Poll.
/// </summary>
public class TrackDownloader : Pollable
{
	class Download
	{
		public string filepath;
		public bool encrypt;
		public Action onSuccess;
		public Action<string> onFail;
		public WWW www;
		public Client client;
		public byte[] result;
		public string error;
		public bool isDone;
	}

	readonly List<Download> downloads = new List<Download>();

	/// <summary>
	/// Base url of the content server, next to the game server's services.
	/// </summary>
	public static string urlBase
	{
		get { return TNRequestHandler.turbonetUrl.TrimEnd('/') + "/content"; }
	}

	public void DownloadTrack(TrackDescriptor track, Action onSuccess, Action<string> onFail = null)
	{
		if (track.isJamTrack && track.jamLevel != null)
		{
			// Jam tracks are levels of the game server; the file is stored raw at the jam track path.
			var download = new Download();
			download.filepath = track.dataPath;
			download.onSuccess = onSuccess;
			download.onFail = onFail;
			download.client = TurboNet.instance.InstantiateClient();
			download.client.DownloadLevel(track.jamLevel.id, bytes =>
			{
				download.result = bytes;
				download.isDone = true;
			}, error =>
			{
				download.error = error ?? "Track download failed";
				download.isDone = true;
			});
			downloads.Add(download);
			return;
		}

		// Versions above 1 live in their own folder, on the server as on the device.
		string folder = track.version > 1 ? "/version-" + track.version : string.Empty;
		string url = urlBase + "/tracks" + folder + "/" + WWW.EscapeURL(track.filename) + ".zip";

		DownloadTrack(url, track.pathRemoteContent, false, onSuccess, onFail);
	}

	/// <summary>
	/// Stores the file at filepath once it is complete; with encrypt it is stored encrypted like the
	/// game's other cached files.
	/// </summary>
	public void DownloadTrack(string url, string filepath, bool encrypt, Action onSuccess, Action<string> onFail)
	{
		var download = new Download();
		download.filepath = filepath;
		download.encrypt = encrypt;
		download.onSuccess = onSuccess;
		download.onFail = onFail;
		download.www = new WWW(url);
		downloads.Add(download);
	}

	public void Poll()
	{
		for (int i = 0; i < downloads.Count; i++)
		{
			Download download = downloads[i];

			if (download.client != null)
			{
				download.client.Poll();
			}
			else if (download.www.isDone)
			{
				download.isDone = true;
				download.error = download.www.error;
				download.result = download.www.bytes;
			}

			if (!download.isDone)
			{
				continue;
			}

			downloads.RemoveAt(i--);
			Finish(download);
		}
	}

	static void Finish(Download download)
	{
		string error = download.error;

		if (string.IsNullOrEmpty(error) && (download.result == null || download.result.Length == 0))
		{
			error = "Empty track file";
		}

		if (string.IsNullOrEmpty(error))
		{
			try
			{
				Save(download.filepath, download.result, download.encrypt);
			}
			catch (Exception e)
			{
				error = e.Message;
			}
		}

		if (!string.IsNullOrEmpty(error))
		{
			Debug.LogWarning("Track download to " + download.filepath + " failed: " + error);

			if (download.onFail != null)
			{
				download.onFail(error);
			}
			return;
		}

		if (download.onSuccess != null)
		{
			download.onSuccess();
		}
	}

	/// <summary>
	/// Written through a temporary file, so a half written track never replaces a good one.
	/// </summary>
	static void Save(string filepath, byte[] bytes, bool encrypt)
	{
		using (var file = AtomicFileWriter.Open(filepath))
		{
			if (encrypt)
			{
				SecurityUtil.FastEncrypt(new MemoryStream(bytes), file);
			}
			else
			{
				file.Write(bytes, 0, bytes.Length);
			}
		}
	}
}
