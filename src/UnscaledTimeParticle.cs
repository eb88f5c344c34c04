/*
 * Keeps a ParticleSystem on the same object animating while the game's time scale is almost zero.
 */
using UnityEngine;

public class UnscaledTimeParticle : MonoBehaviour
{
        private ParticleSystem particleSystem;

        private void Awake()
        {
        particleSystem = GetComponent<ParticleSystem>();
        }

        private void Update()
        {
        if (particleSystem != null && Time.timeScale < 0.01f)
        {
        // Simulate advances the system by real frame time without restarting it, but leaves it
        // paused. That is why Play is called again once time scale returns.
        particleSystem.Simulate(Time.unscaledDeltaTime, true, false);
        }
        else if (particleSystem != null && particleSystem.isPaused)
        {
        particleSystem.Play(true);
        }
        }
}
