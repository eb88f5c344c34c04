/*
 * Makes sure track files exist on disk before play, showing a download popup for any that are
 * missing. Each entry point collects tracks whose data file is absent and passes them to
 * DownloadIfNeeded. If nothing is missing, DownloadIfNeeded calls onSuccess at once. While the
 * popup is open, the background downloader is paused, and it is resumed on either outcome.
 */
using System;
using System.Collections.Generic;
using Drasania.Net;
using System.Linq;

/// <summary>
/// Checks to make sure all tracks are downloaded
/// </summary>
public class TrackChecker : Pollable
{
	TrackDownloader downloader = new TrackDownloader();

	public TrackChecker()
	{
	}

	public void CheckDivision(Division division, Action onSuccess, Action onCancel)
	{
		DownloadIfNeeded(GetTracksWithMissingData(division), onSuccess, onCancel);
	}

	public void CheckQuickplay(Action onSuccess, Action onCancel)
	{
		List<TrackDescriptor> tracks = new List<TrackDescriptor>();

		foreach (var track in MonoSingleton<QuickplayManager>.instance.tracks) 
		{
			if(!track.hasTrackData)
			{
				tracks.Add(track);
			}
		}

		DownloadIfNeeded(tracks, onSuccess, onCancel);
	}


	static List<TrackDescriptor> GetTracksWithMissingData(Division division, List<TrackDescriptor> list = null)
	{
		list = list ?? new List<TrackDescriptor>();

		foreach(var track in division.tracks)
		{
			// Don't add same track multiple times
			if(list.Any(t => t.filename == track.filename))
			{
				continue;
			}

			if(!track.hasTrackData)
			{
				list.Add(track);
			}
		}

		return list;
	}

	public static void CheckTrack(TrackDescriptor track, Action onSuccess, Action onCancel = null)
	{
		if(!track.hasTrackData)
		{
			DownloadIfNeeded(new List<TrackDescriptor>() { track }, onSuccess, onCancel); 
		}
		else
		{
			if(onSuccess != null) onSuccess();
		}
	}

	static void DownloadIfNeeded(List<TrackDescriptor> list, Action onSuccess, Action onCancel)
	{
		if(list != null && list.Count > 0)
		{
			// The downloader is paused before the popup opens. Both callbacks below resume it
			// before notifying the caller, whether the download finished or was cancelled.
			MonoSingleton<NinjaDownloader>.instance.isDownloadEnabled = false;
			DownloadTrackPopup.Show(list.ToArray(), 
			                        () => { 
				MonoSingleton<NinjaDownloader>.instance.isDownloadEnabled = true;
				if(onSuccess != null) onSuccess(); 
			}, 
			                        delegate { 
				MonoSingleton<NinjaDownloader>.instance.isDownloadEnabled = true;
				if(onCancel != null) onCancel(); 
			});
		}
		else
		{
			if(onSuccess != null) onSuccess();
		}
	}

	public void Poll()
	{
		if(downloader != null)
		{
			downloader.Poll();
		}
	}
}
