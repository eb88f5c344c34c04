/*
 * Runs a background loop that fetches missing track data and quickplay replays one at a time.
 * Update polls the track downloader every frame. When idle and the countdown has run out, it tries
 * a track first and a replay second; a shared busy flag lets only one of them start. After a
 * success the next fetch starts on the next idle frame, a failure waits 10 seconds, and a pass
 * with nothing to fetch waits 20.
 */
using System.Collections.Generic;
using UnityEngine;

public class NinjaDownloader : MonoSingleton<NinjaDownloader> {
	bool isDownloading;
	float tryAgainIn;

	bool m_isDownloadEnabled;
	public bool isDownloadEnabled {
		get {
			return m_isDownloadEnabled;
		}
		// Enabling or disabling resets the countdown to one second.
		set {
			m_isDownloadEnabled = value;

			// Soon after initing ninja downloader, reload other stuff too (such as local tracks if network is enabled)
			tryAgainIn = 1f;
		}
	}

	TrackDownloader trackDownloader = new TrackDownloader();

	protected override void Init() {
		DontDestroyOnLoad(gameObject);

		isDownloadEnabled = true;
	}

	/// <summary>
	/// Swaps in a fresh downloader, cancels any replay download and clears the busy flag, so the
	/// loop restarts after a second.
	/// </summary>
	public void Reset() {
		trackDownloader = new TrackDownloader();

		MonoSingleton<QuickplayManager>.instance.CancelDownload();

		isDownloading = false;
		tryAgainIn = 1f;
	}

	void Update() {
		if (!isDownloadEnabled)
			return;

		trackDownloader.Poll();

		if (!isDownloading && tryAgainIn < 0f) {
			DownloadNextTrack();
			DownloadQuickplayOpponent();

			if (!isDownloading) {
				// Check for missing tracks and replays every 20 seconds
				tryAgainIn = 20f;
			}
		}
		else {
			// The countdown keeps running during a download, so once the download finishes the
			// timer has usually expired already.
			tryAgainIn -= Time.deltaTime;
		}
	}

	void DownloadNextTrack() {
		if (isDownloading)
			return;

		TrackDescriptor track = GetTrackFromDivisions();

		if (track != null) {
			isDownloading = true;

			DebugLog.Log("track-download", DebugLog.Level.Info, "Downloading track " + track.name + " (v." + track.version + ")");
			trackDownloader.DownloadTrack(track, () => {
				isDownloading = false;
			}, (msg) => {
				isDownloading = false;
				tryAgainIn = 10f; // prevent track spamming
				DebugLog.Log("track-download", DebugLog.Level.Warning, msg);
			});
		}
	}

	void DownloadQuickplayOpponent() {
		if (isDownloading)
			return;

		if (MonoSingleton<QuickplayManager>.instance.canDownloadReplay) {
			isDownloading = true;

			MonoSingleton<QuickplayManager>.instance.DownloadNextReplay((OpponentDetails opponent, TrackDescriptor track) => {
				isDownloading = false;
			}, (msg) => {
				isDownloading = false;
				tryAgainIn = 10f; // prevent replay spam
				if (!string.IsNullOrEmpty(msg)) {
					DebugLog.Log("track-download", DebugLog.Level.Warning, msg);
				}
			});
		}
	}

	/// <summary>
	/// Returns the first track without data, walking the menu in order. A division more than one
	/// above the last played one ends the whole walk, so with division 2 last played, reaching
	/// division 4 stops the search and skips every item after it.
	/// </summary>
	TrackDescriptor GetTrackFromDivisions() {
		int currentDivisionIndex = Divisions.instance.lastPlayedDivision.divisionIndex;
		int allowedDivisionIndex = currentDivisionIndex + 1;

		// go through filenames of non-downloaded but listed divisions
		foreach (MainMenuItem item in MonoSingleton<MainMenuItemList>.instance.items) {
			if (item is DivisionItem) {
				DivisionItem di = item as DivisionItem;

				currentDivisionIndex = di.division.divisionIndex;
			
				if (currentDivisionIndex > allowedDivisionIndex) {
					break;
				}
				
				foreach (TrackDescriptor td in di.division.tracks) {
					if (!td.hasTrackData) {
						return td;
					}
				}
			}
			else if (item is QuickplayItem) {
				foreach (TrackDescriptor td in MonoSingleton<QuickplayManager>.instance.tracks) {
					if (!td.hasTrackData) {
						return td;
					}
				}
			}
			else if (item is MissionItem) {
				MissionItem mi = item as MissionItem;

				TrackDescriptor td = mi.mission.trackDesc;

				if (!td.hasTrackData) {
					return td;
				}
			}
			else if (item is BossItem) {
				BossItem bi = item as BossItem;

				TrackDescriptor td = bi.trackDesc;

				if (!td.hasTrackData) {
					return td;
				}
			}
			else if (item is TimeAttackItem) {
				// For time attack it scans every menu item but returns only content already
				// completed, stopping at the first pro division.
				List<MainMenuItem> items = MonoSingleton<MainMenuItemList>.instance.allItems;

				for (int i = 0; i < items.Count; ++i) {
					MainMenuItem secondItem = items[i];

					if (secondItem is DivisionItem) {
						DivisionItem di = secondItem as DivisionItem;
						Division division = di.division;

						if (division.isProDivision) {
							break;
						}

						foreach (TrackDescriptor td in division.tracks) {
							if (division.IsTrackCompleted(td) &&!td.hasTrackData) {
								return td;
							}
						}
					}
					else if (secondItem is MissionItem) {
						MissionItem mi = secondItem as MissionItem;
						TrackDescriptor td = mi.mission.trackDesc;

						if (mi.isCompleted && !td.hasTrackData) {
							return td;
						}
					}
					else if (secondItem is BossItem) {
						BossItem bi = secondItem as BossItem;
						TrackDescriptor td = bi.trackDesc;
						
						if (bi.isCompleted && !td.hasTrackData) {
							return td;
						}
					}
				}
			}
		}

		// we've ran out of ideas
		return null;
	}
}
