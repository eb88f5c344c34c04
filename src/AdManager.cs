// The game's own class, standing in for the ad network (none here): no rewarded video is ever available.
using System;
using UnityEngine;

/// <summary>
/// Shows interstitial ads and rewarded videos at the game's ad locations. No ad network is built
/// into this game, so nothing ever loads: an interstitial finishes at once, a rewarded video is
/// never available and a request for one ends unwatched.
/// </summary>
public class AdManager : MonoSingleton<AdManager>
{
	public bool mayShowAds { get; set; }
	public int numStartedRaces { get; set; }

	public bool hasRewardedVideo
	{
		get { return false; }
	}

	/// <summary>
	/// Rewarded videos are offered only where an ad network can play them, so never here.
	/// </summary>
	public bool hasUnlockedRewardedVideos
	{
		get { return false; }
	}

	protected override void Init()
	{
		DontDestroyOnLoad(gameObject);
		mayShowAds = true;
	}

	public void PreloadRewardedVideo()
	{
	}

	/// <summary>
	/// onDone runs at once, as after an ad that was closed.
	/// </summary>
	public void ShowAd(string location, Action onDone = null)
	{
		if (onDone != null)
		{
			onDone();
		}
	}

	/// <summary>
	/// onDone gets false at once: no video was watched, so no reward is given.
	/// </summary>
	public void ShowRewardedVideo(string placement, Action<bool> onDone)
	{
		Debug.Log("No rewarded video available for " + placement);
		if (onDone != null)
		{
			onDone(false);
		}
	}
}
