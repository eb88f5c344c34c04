/*
 * Fills a track with sun rays using seeded randomness and animates them. BuildSunRays places rays
 * along the track length, sets their sizes and speeds, and stores them. Update, which reads only
 * that stored array, then advances each ray whose renderer is visible.
 */
using AlneZo;

using UnityEngine;

public class SunRayLayer : MonoBehaviour
{
	SunRay[] sunRays;

	public static SunRayLayer Create()
	{
		var go = new GameObject("Sun Rays");
		var sp = go.AddComponent<SunRayLayer>();
		return sp;
	}

	public void BuildSunRays(UIAtlas atlas, UISpriteData[] sprites, Track track, int seed)
	{
		// A fixed seed gives the same layout for the same track and sprites.
		Random.InitState(seed);

		float minHeightOffset = 9;
		float maxHeightOffset = 20;

		float maxZ = 10;
		float minZ = -50;

		float minInterval = 8;
		float maxInterval = 50;

		float v0 = 0.1f;
		float v1 = 0.75f;

		float scale = 0.09f;
		float wMin = 0.085f;
		float wMax = 0.21f;

		const float minDistance = 5;

		var sunRayRotation = Quaternion.Euler(0, 0, -45);

		float x = 0;
		float lastZ = 0;
		int sunRayCount = 0;


		var t = transform;

		var material = new Material(GameResources.LoadMaterial("Materials/Additive No Depth Test"));
		var sunRays = new System.Collections.Generic.List<SunRay>();
		while (x < track.actualLength)
		{
			// A ray is followed by up to two close ones, each 1 to 5 units on with 35% chance.
			// Otherwise the gap is 8 to 50 units and the cluster count resets.
			if (sunRayCount < 2 && Random.value < 0.35f)
			{
				x += Random.Range(1f, 5f);
				sunRayCount++;
			}
			else
			{
				x += Random.Range(minInterval, maxInterval);
				sunRayCount = 0;
			}

			// Height is 9 to 20 above the track height sampled at the column x / scale.x.
			float y = Random.Range(minHeightOffset, maxHeightOffset) + track.GetHeightAt((int)(x / track.scale.x));
			var z = Random.Range(maxZ, minZ);
			if (sunRayCount > 0)
			{
				// Rays in the same cluster keep redrawing depth until it differs from the previous
				// ray by at least 5.
				while (Mathf.Abs(z - lastZ) < minDistance)
				{
					z = Random.Range(maxZ, minZ);
				}
			}
			var sprite = sprites[Random.Range(0, sprites.Length)];
			var sunRay = SunRay.Create(atlas, sprite, new Vector3(x, y, z), material);
			sunRay.alpha = Random.Range(v0, v1);
			sunRay.alphaProgress = Random.Range(0f, 1f);
			// The alpha cycle advances 0.125 to 0.5 per second, so it lasts 2 to 8 seconds. The
			// sideways cycle lasts 25 to 100 seconds.
			sunRay.alphaProgressSpeed = Random.Range(0.25f, 1f) * 0.5f;
			sunRay.xProgress = Random.Range(0f, 1f);
			sunRay.xProgressSpeed = Random.Range(0.25f, 1f) * 4f * 0.01f;
			sunRay.spriteTransform.parent = t;
			sunRay.spriteTransform.localRotation = sunRayRotation;
			var s = sunRay.sprite.size;
			// A 200-unit-wide sprite with a width factor of 0.1 becomes 1.8 wide. Start has not
			// run yet, so the first ReMesh uses this size.
			s.x *= scale * Random.Range(wMin, wMax);
			s.y *= scale;
			sunRay.sprite.size = s;
			// A zero step applies the starting alpha and position without advancing either phase.
			sunRay.UpdateSunRay(0);
			lastZ = z;

			sunRays.Add(sunRay);
		}

		this.sunRays = sunRays.ToArray();
	}

	protected void Update()
	{
		for (int i = 0; i < sunRays.Length; i++)
		{
			var sunRay = sunRays[i];
			// Off-screen rays are skipped, so their phases pause until they are visible again.
			if (sunRay.spriteRenderer.isVisible)
			{
				sunRay.UpdateSunRay(Time.deltaTime);
			}
		}
	}
}
