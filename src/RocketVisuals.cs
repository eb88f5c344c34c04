using UnityEngine;

/// <summary>
/// The rocket on the rider's back: its flame and smoke play for the length of a boost.
/// </summary>
public class RocketVisuals : MonoBehaviour
{
	[SerializeField] ParticleSystem[] particles;
	[SerializeField] float duration = 1f;

	float timeLeft;

	public void Play()
	{
		timeLeft = duration;
		for (int i = 0; i < particles.Length; i++)
			particles[i].Play(true);
	}

	public void Reset()
	{
		timeLeft = 0f;
		for (int i = 0; i < particles.Length; i++)
		{
			particles[i].Stop(true);
			particles[i].Clear(true);
		}
	}

	void Update()
	{
		if (timeLeft <= 0f)
			return;

		timeLeft -= Time.deltaTime;
		if (timeLeft <= 0f)
		{
			for (int i = 0; i < particles.Length; i++)
				particles[i].Stop(true);
		}
	}
}
