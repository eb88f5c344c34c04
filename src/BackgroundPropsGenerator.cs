using UnityEngine;

/// <summary>
/// Builds a row of background pieces (houses and stairs) along its tile. The cursor is shared by
/// the generators of the same name on one layer, so the row continues without gaps from tile to
/// tile.
/// </summary>
public class BackgroundPropsGenerator : MonoBehaviour
{
	/// <summary>
	/// Where the next piece of a row starts, and whether it has to be a house.
	/// </summary>
	public class PropsGeneratorCursor
	{
		public float x = float.MinValue;
		public float y;
		public bool needsHouse;
	}

	public GameObject[] pieceTemplates;
	/// <summary>
	/// Length of the row this generator fills from its own position, in its local units.
	/// </summary>
	public float length = 40f;
	public float defaultPieceWidth = 4f;

	public void Generate(Transform propsHolder, System.Random rng, float[] layerHeights, float startX, TrackMesh track, PropsGeneratorCursor cursor)
	{
		if (pieceTemplates == null || pieceTemplates.Length == 0)
		{
			return;
		}

		Vector3 origin = transform.position;
		Vector3 scale = transform.lossyScale;
		float originHeight = BackgroundTile.GetLayerHeight(layerHeights, startX, track, origin.x);
		float end = origin.x + length * scale.x;

		if (cursor.x < origin.x)
		{
			cursor.x = origin.x;
			cursor.y = origin.y;
		}

		while (cursor.x < end)
		{
			GameObject template = PickTemplate(rng, cursor.needsHouse);
			GameObject piece = Instantiate(template);
			piece.transform.SetParent(propsHolder, false);
			piece.transform.localScale = scale;

			BackgroundHousePiece house = piece.GetComponent<BackgroundHousePiece>();
			BackgroundStairPiece stair = piece.GetComponent<BackgroundStairPiece>();
			float width = GetWidth(house != null ? house.meshFilter : stair != null ? stair.meshFilter : null, scale.x);
			float centerX = cursor.x + width * 0.5f;
			float y = cursor.y;

			if (house != null)
			{
				// Houses stand on the layer's ground, within their allowed offset from the row.
				float ground = origin.y + BackgroundTile.GetLayerHeight(layerHeights, startX, track, centerX) - originHeight;
				y = Mathf.Clamp(ground, cursor.y + house.minYOffsetFromCursor * scale.y, cursor.y + house.maxYOffsetFromCursor * scale.y);
				house.Init(rng);
				cursor.needsHouse = house.mustEndWithNewHouse;
				cursor.y = y;
			}
			else
			{
				cursor.needsHouse = false;
			}

			piece.transform.position = new Vector3(centerX, y, origin.z);

			if (stair != null)
			{
				cursor.y += stair.leftToRightYOffset * scale.y;
			}

			cursor.x += width;
		}
	}

	GameObject PickTemplate(System.Random rng, bool needsHouse)
	{
		int index = rng.Next(pieceTemplates.Length);

		if (needsHouse)
		{
			for (int i = 0; i < pieceTemplates.Length; i++)
			{
				GameObject candidate = pieceTemplates[(index + i) % pieceTemplates.Length];
				if (candidate.GetComponent<BackgroundHousePiece>() != null)
				{
					return candidate;
				}
			}
		}

		return pieceTemplates[index];
	}

	float GetWidth(MeshFilter meshFilter, float scaleX)
	{
		float width = meshFilter != null && meshFilter.sharedMesh != null ? meshFilter.sharedMesh.bounds.size.x * scaleX : 0;
		return width > 0 ? width : defaultPieceWidth * scaleX;
	}
}
