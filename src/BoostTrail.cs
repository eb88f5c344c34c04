/*
 * Fades a boost trail in while boost is held above a minimum forward speed, and fades it out after
 * a short grace period once boosting stops. Opacity is written into the alpha of this renderer's
 * own material instance. A static easter-egg flag can swap that material's texture once.
 */
using UnityEngine;

public class BoostTrail : MonoBehaviour
{
	[SerializeField] float fadeInSpeed;
	[SerializeField] float fadeOutSpeed;
	[SerializeField] float jitterGracePeriod;
	[SerializeField] float minVelocityX;

	Texture standardTexture;
	Texture rainbowTexture;

	TrailRenderer trail;
	Material materialInstance;

	Color color = Color.white;

	float opacity;
	float elapsedJitterGracePeriod;
	bool wasBoosting;
	bool hasEnabledRainbowTail;

	int colorProperty;

	void Awake()
	{
		standardTexture = GameResources.LoadTexture("Effects/boost_trail");
		trail = GetComponent<TrailRenderer>();
		// Renderer.material gives this trail its own material instance, so colour and texture
		// changes stay local to it.
		materialInstance = trail.material;
		materialInstance.SetTexture("_Texture", standardTexture);
		colorProperty = Shader.PropertyToID("_Color");
	}

    public void Reset()
    {
        trail.Clear();
        trail.enabled = false;
        opacity = 0f;
        // Starting with the grace period already used up means a trail after Reset fades out
        // without delay.
        elapsedJitterGracePeriod = jitterGracePeriod;
        wasBoosting = false;
    }

	public void UpdateBoostTrail( bool isHoldingDown, float velocityX ) {
		// Advances by the fixed timestep, so each call counts as one physics step.
		float dt = Time.fixedDeltaTime;

		var boosting = isHoldingDown && velocityX > minVelocityX;

		// We reset the grace period because this makes the bike 'jitter' forward.
		if (!boosting && wasBoosting) {
			elapsedJitterGracePeriod = 0f;
		}

		wasBoosting = boosting;

		if (boosting) {
			// E.g. a fadeInSpeed of 5 with a 0.02 step adds 0.1 per call, reaching full opacity
			// after 10 calls.
			opacity = Mathf.Min(opacity + dt * fadeInSpeed, 1f);
            trail.enabled = true;
        }
        else {
			if (elapsedJitterGracePeriod < jitterGracePeriod) {
				elapsedJitterGracePeriod += dt;
			}
			else {
				opacity = Mathf.Max(opacity - dt * fadeOutSpeed, 0f);
				// At zero opacity the trail's points are cleared and the renderer disabled, so the
				// next boost starts a fresh trail.
				if (opacity <= 0f) {
					trail.Clear();
					trail.enabled = false;
				}
			}
		}
		
		color.a = opacity;

		materialInstance.SetColor(colorProperty, color);
	}

	void Update()
	{
		if (EasterEggManager.isRainbowTail && !hasEnabledRainbowTail) {
			EnableRainbowMode();
			hasEnabledRainbowTail = true;
			// The static flag is consumed here, so only the first trail to see it switches to
			// rainbow.
			EasterEggManager.isRainbowTail = false;
		}
	}

	public void EnableRainbowMode()
	{
		rainbowTexture = GameResources.LoadTexture("Effects/boost_trail_nyan");
		if (rainbowTexture != null) {
			materialInstance.SetTexture("_Texture", rainbowTexture);
		}
	}

	void OnDestroy()
	{
		if (hasEnabledRainbowTail) {
			GameObject.Destroy(materialInstance);
		}
	}
}
