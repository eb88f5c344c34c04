/*
 * Plays the listed particle system at a given index, including its children, and skips null
 * entries.
 */
using System.Collections.Generic;
using UnityEngine;

public class PlayParticleSystem : MonoBehaviour {
	public List<ParticleSystem> particles;
	
	public void PlayParticle(int index) {
	   if (particles[index] != null) {
		 particles[index].Play(true);
	   }
	}
}
