/*
 * Advances the particles by unscaled time every frame, so they keep moving while Time.timeScale is
 * 0; Play restarts them from the beginning.
 */
using UnityEngine;

[RequireComponent(typeof(ParticleSystem))]
public class RealTimeParticleSystem: MonoBehaviour{
	ParticleSystem particles;
	
	public void Awake()
	{
	   particles = gameObject.GetComponent<ParticleSystem>();
	}

	public void Play()
	{
		particles.Simulate(Time.unscaledDeltaTime, withChildren : true, restart : true);
	}

	public void Update()
	{
		particles.Simulate(Time.unscaledDeltaTime, withChildren : true, restart : false);
	}
}
