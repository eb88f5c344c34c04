using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Flies reward icons from a point on screen into the top bar's counter; each flight calls its
/// onDone when it lands (the callers then refresh the counter). An inactive bar lands at once.
/// </summary>
public abstract class TopBarFlyAnimation : MonoBehaviour
{
	const float flightDuration = 0.8f;
	const float arcHeight = 0.15f;

	public GameObject iconTemplate;

	public Transform target;

	private class Flight
	{
		public GameObject icon;
		public Vector3 from;
		public float time;
		public Action onDone;
	}

	private readonly List<Flight> flights = new List<Flight>();

	public bool isAnimating
	{
		get { return flights.Count > 0; }
	}

	/// <summary>
	/// The icon's label, if it has one, shows "+amount".
	/// </summary>
	protected void Fly(long amount, Vector3 worldOrigin, Action onDone)
	{
		var flight = new Flight { from = worldOrigin, onDone = onDone };
		if (!isActiveAndEnabled)
		{
			Land(flight);
			return;
		}

		iconTemplate.SetActive(false);
		flight.icon = Instantiate(iconTemplate);
		transform.AddChild(flight.icon.transform);
		flight.icon.transform.position = worldOrigin;
		TurboLabel label = flight.icon.GetComponentInChildren<TurboLabel>(true);
		if (label != null)
		{
			label.text = "+" + amount;
		}
		flight.icon.SetActive(true);
		flights.Add(flight);
	}

	/// <summary>
	/// Lands every flight at once.
	/// </summary>
	public void FastForward()
	{
		while (flights.Count > 0)
		{
			Flight flight = flights[0];
			flights.RemoveAt(0);
			Land(flight);
		}
	}

	void Update()
	{
		for (int i = 0; i < flights.Count; i++)
		{
			Flight flight = flights[i];
			flight.time += Time.unscaledDeltaTime;
			float t = Mathf.Clamp01(flight.time / flightDuration);
			if (t >= 1f)
			{
				flights.RemoveAt(i--);
				Land(flight);
				continue;
			}

			float eased = Easing.SmoothStep(t);
			Vector3 position = Vector3.Lerp(flight.from, target.position, eased);
			position.y += Mathf.Sin(t * Mathf.PI) * arcHeight;
			flight.icon.transform.position = position;
		}
	}

	void OnDisable()
	{
		FastForward();
	}

	void Land(Flight flight)
	{
		if (flight.icon != null)
		{
			Destroy(flight.icon);
		}
		if (flight.onDone != null)
		{
			flight.onDone();
		}
	}
}

/// <summary>
/// Fly-in of gold bars or rockets into the top bar.
/// </summary>
public class TopBarCurrencyAnimation : TopBarFlyAnimation
{
	public enum CurrencyType
	{
		Gold,
		Rocket
	}

	public void Animate(CurrencyType type, int amount, Vector3 worldOrigin, Action onDone)
	{
		Fly(amount, worldOrigin, onDone);
	}
}
