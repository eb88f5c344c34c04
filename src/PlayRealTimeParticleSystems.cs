/*
 * Starts the RealTimeParticleSystem stored at a given index of the serialized list.
 */
using System.Collections.Generic;
using UnityEngine;

public class PlayRealTimeParticleSystems: MonoBehaviour{
	[SerializeField]List<RealTimeParticleSystem> particleSystems;
	
	public void PlayParticleSystem( int index ) {
		particleSystems[index].Play();
	}
}
