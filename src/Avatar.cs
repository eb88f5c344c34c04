/*
 * Serializable value that pairs an avatar texture with a flag for whether the avatar was chosen,
 * both defaulting to empty.
 */
using System;
using 	UnityEngine;

[Serializable]
public struct Avatar
{
	public const string randomOpponentAvatar = "unknown_profile_picture";
	public Texture2D texture;
	public bool hasChosenAvatar;

	public Avatar(Texture2D texture = null, bool hasChosenAvatar = false)
	{
		this.texture = texture;
		this.hasChosenAvatar = hasChosenAvatar;
	}
}
