using UnityEngine;

public class RestartParticle: MonoBehaviour{
	ParticleSystem particle;

	//this is to help when we want only a one shot particle restart (i.e. on the final screen when claiming the rewards)
	public bool restartOnEnable = true;

	void Start()
	{
		particle = gameObject.GetComponent<ParticleSystem>();
	}

	void OnEnable()
	{
		// OnEnable runs before Start on the first enable, when particle is still null. Only later
		// enables restart it.
		if (restartOnEnable)
		{
			Restart();
		}
	}

	void Restart()
	{
		if (particle)
		{
			particle.Clear();
			particle.Play();
		}
	}
}
