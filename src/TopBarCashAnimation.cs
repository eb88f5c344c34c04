using System;
using UnityEngine;

/// <summary>
/// Fly-in of cash into the top bar's cash counter.
/// </summary>
public class TopBarCashAnimation : TopBarFlyAnimation
{
	public void Animate(long amount, UIWidget origin, Action onDone)
	{
		Animate(amount, origin.transform.position, onDone);
	}

	public void Animate(long amount, Vector3 worldOrigin, Action onDone)
	{
		Fly(amount, worldOrigin, onDone);
	}
}
