/*
 * Animates one light-ray sprite. Create builds an atlas Sprite with a bottom-left anchor and
 * vertex colors, attaches SunRay and records the base x. The caller sets the alpha and progress
 * fields. UpdateSunRay then advances two looping phases, one fading the ray and one sliding it
 * sideways around the base x.
 */
using AlneZo;
using Drasania;
using UnityEngine;
using Sprite = AlneZo.Sprite;

public class SunRay : MonoBehaviour
{
	public Sprite sprite;
	public Transform spriteTransform;
	public Renderer spriteRenderer;
	public float alpha;
	public float alphaProgress;
	public float alphaProgressSpeed;
	protected float x;
	public float xProgress;
	public float xProgressSpeed;

	public static SunRay Create(UIAtlas atlas, UISpriteData atlasSprite, Vector3 pos, Material material)
	{
		Sprite sprite = Sprite.Create(atlas, atlasSprite, material);
		sprite.anchorPoint = Vector2.zero;
		sprite.EnableVertexColors();
		SunRay sunRay = sprite.gameObject.AddComponent<SunRay>();
		sunRay.sprite = sprite;
		sunRay.spriteTransform = sprite.transform;
		sunRay.spriteTransform.localPosition = pos;
		sunRay.spriteRenderer = sprite.GetComponent<Renderer>();
		sunRay.x = pos.x;
		return sunRay;
	}

	public void UpdateSunRay(float dt)
	{
		alphaProgress += alphaProgressSpeed * dt;
		xProgress += xProgressSpeed * dt;
		// Each phase wraps by subtracting 1, keeping it a repeating cycle.
		if (alphaProgress > 1)
		{
			alphaProgress--;
		}
		if (xProgress > 1)
		{
			xProgress--;
		}
		// Brightness is scaled from full down toward half, e.g. a smoothed value of 0.5 gives mult
		// 0.75.
		var mult = 1f - 0.5f * Math.SmoothInOut(alphaProgress);
		var alpha = this.alpha * mult;

		var localPos = spriteTransform.localPosition;
		// Smoothed values of 0 and 1 give -1 and 1, sliding the ray 5 units either side of its
		// starting x.
		float xmul = 2f * (Math.SmoothInOut(xProgress) - 0.5f);
		localPos.x = x + 5f * xmul;
		spriteTransform.localPosition = localPos;

		// Alpha 0.5 gives 127.5, which the cast truncates to 127.
		sprite.SetColor(new Color32(255, 255, 255, (byte)(255f * alpha)));
	}
}
