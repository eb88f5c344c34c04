/*
 * Sets the rainbow tail flag when a morse string matches the cheat code; otherwise returns false.
 */
using UnityEngine;

public static class EasterEggManager
{
	public static bool isRainbowTail {
		get;
		set;
	}
	
	public static bool EnterCheatCode(string morseString)
	{
		if (MorseInput.IsAMatch(morseString, "MEME"))
		{
			// Nothing here clears the flag once set.
			isRainbowTail = true;
			return true;
		}
		
		return false;
	}
}
