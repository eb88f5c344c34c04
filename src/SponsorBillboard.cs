/*
 * Builds two static billboards along a track. It uses the jam event's atlas when that atlas has
 * both the billboard and peg sprites, and otherwise falls back to the current sponsor's atlas.
 * With no sponsor chosen, nothing is built. Each billboard is a board sprite with two rotated peg
 * sprites as children, placed above the track height and parented under one root. That root is
 * statically batched once every sprite shares a single material.
 */
using UnityEngine;
using Drasania.Net;
using System;

public class SponsorBillboard : MonoBehaviour
{
	const float BillboardScale = 0.01f;

	public static void CreateBillboards(Track track, JamEvent evnt)
	{
		string atlasPath = null;
		JamEventManager jamEventManager = TurboNet.instance.jamEventManager;

		// The random generator is reseeded from the clock ticks before a billboard sprite is
		// picked.
		UnityEngine.Random.InitState((int)DateTime.Now.Ticks);

		// Select sprite to use
		string billboardSprite = null, billboardPeg = null;
		bool useJam = false;
		UIAtlas jamEventAtlas = null;
		if (evnt != null && evnt.exists)
		{
			jamEventAtlas = jamEventManager.GetAtlas(evnt);

			billboardSprite = "jam_billboard";
			billboardPeg = "jam_billboard_peg";

			if (jamEventAtlas != null)
			{
				// Check if we actually have the sprites
				UISpriteData billboardSpriteData = jamEventAtlas.GetSprite(billboardSprite);
				UISpriteData billboardPegData = jamEventAtlas.GetSprite(billboardPeg);

				// The jam atlas is used only if both named sprites exist in it; otherwise the code
				// falls through to the sponsor atlas.
				useJam = billboardSpriteData != null && billboardPegData != null;
			}
		}
		if(!useJam)
		{
			int billboardTexturesCount = 0;
			if (SponsorSelector.currentSponsor == Sponsor.Drasania)
			{
				atlasPath = "Atlases/DrasaniaBillboardAtlas";
				billboardTexturesCount = 1;
			}
			else
			{
				// Without a sponsor atlas there is nothing to show, so no billboards are created.
				return;
			}

			// The integer Range excludes its upper bound, so with one texture this always gives
			// "billboard_0".
			billboardSprite = "billboard_" + UnityEngine.Random.Range(0, billboardTexturesCount);
			billboardPeg = "billboard_peg";

			jamEventAtlas = GameResources.LoadAtlas(atlasPath, Config.instance.textureQuality);
		}

		GameObject go = new GameObject("Billboards");
		jamEventAtlas.SetTextureQuality();
		
		float minAspect = 4f / 3f;
		float maxAspect = 3f / 2f;
		float aspect = (float)Screen.width / (float)Screen.height;
		// The aspect ratio is mapped from the 4:3 to 3:2 range onto 0–1. 4:3 gives 0 (x 42.4), 3:2
		// or wider gives 1 (x 43.9), and about 1.417 gives 0.5 (x 43.15).
		float f = Mathf.Clamp01((aspect - minAspect) / (maxAspect - minAspect));

		// The first billboard sits near the start, and the second 10 units past the finish line.
		float[] xPositions = new float[2] { Mathf.Lerp(42.4f, 43.9f, f), track.finishLinePosition + 10f };
		float height = 1.77f;

		// Shared material
		Material sharedMaterial = null;
		Shader alphaBlendShader = Shader.Find("Drasania/Alpha Blend");
		
		for(int i = 0; i < xPositions.Length; i++)
		{
			AlneZo.Sprite spr = AlneZo.Sprite.Create(jamEventAtlas, jamEventAtlas.GetSprite(billboardSprite));
			AlneZo.Sprite left = AlneZo.Sprite.Create(jamEventAtlas, jamEventAtlas.GetSprite(billboardPeg));
			AlneZo.Sprite right = AlneZo.Sprite.Create(jamEventAtlas, jamEventAtlas.GetSprite(billboardPeg));

			if (sharedMaterial == null)
			{
				// The first sprite's material instance gets the alpha-blend shader and is then
				// shared by every sprite, which lets the static batching below combine them.
				sharedMaterial = spr.GetComponent<Renderer>().material;
				sharedMaterial.shader = alphaBlendShader;
			}

			spr.GetComponent<Renderer>().sharedMaterial = sharedMaterial;
			left.GetComponent<Renderer>().sharedMaterial = sharedMaterial;
			right.GetComponent<Renderer>().sharedMaterial = sharedMaterial;

			spr.anchorPoint.Set(0, 0);
			left.anchorPoint.Set(0, 0);
			right.anchorPoint.Set(0, 0);

			left.transform.localRotation = Quaternion.Euler(new Vector3(0f, 0f, -90f));
			right.transform.localRotation = Quaternion.Euler(new Vector3(0f, 0f, -90f));
			spr.transform.AddChild(left.transform);
			spr.transform.AddChild(right.transform);

			// The peg positions are in the board sprite's own units, and the 0.01 scale applied
			// below shrinks them along with the board.
			left.transform.localPosition = new Vector3(323f, 1f, 0f);
			right.transform.localPosition = new Vector3(787f, 1f, 0f);

			spr.transform.localPosition = new Vector3(xPositions[i], track.GetInterpolatedHeightAt(xPositions[i]) + height, 0f);
			spr.transform.localScale = new Vector3(BillboardScale, BillboardScale, BillboardScale);

			go.transform.AddChild(spr.transform);
		}

		// Combine sprites to one draw call
		StaticBatchingUtility.Combine(go);
	}
}
