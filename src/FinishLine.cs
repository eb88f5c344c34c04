/*
 * Places the race's visual markers along a Track: a lap line sprite at each boundary between laps
 * and an end gate object at the finish line. Init must run after the track's heights and planes
 * are built, because every placement reads heights, planes and lap positions from it. The created
 * objects are kept in fields so that OnDestroy can remove them along with this component.
 */
using UnityEngine;
using System.Collections.Generic;
using AlneZo;
using Sprite = AlneZo.Sprite;

/// <summary>
/// This class is used to setup up the finish line
/// </summary>

public class FinishLine : MonoBehaviour
{
	public EndGate endGate;

	Sprite finishLine;
	HashSet<Sprite> lapLines = new HashSet<Sprite>();

	/// <summary>
	/// Spawns a line for each lap and places the end gate at the finish line
	/// </summary>
	public void Init(MutableDictionary environmentInfo, Shader shader, Track track)
	{
		string path = "lap_line";

		// Spawn lap lines
		lapLines.Clear();

		// Starting at 1 and stopping before numLaps gives numLaps - 1 lines. With 3 laps, lines go
		// at GetLapLineX(1) and GetLapLineX(2), and the end gate marks the finish instead.
		for(int i = 1; i < track.numLaps; i++)
		{
			Sprite line = Sprite.Create(path);

			MeshRenderer lineMeshRenderer = line.GetComponent<MeshRenderer>();
			// The material is copied so that changing its shader and render queue affects only
			// this sprite.
			Material mat = new Material((lineMeshRenderer).sharedMaterial);
			mat.shader = shader;
			mat.renderQueue = 2010;
			lineMeshRenderer.sharedMaterial = mat;
			float lapLineX = track.GetLapLineX(i);
			SetupLine(track, line, lapLineX, 1f);
			lapLines.Add(line);
		}

		GameObject prefab = GameResources.LoadFromInternalOrBundle<GameObject>((string)environmentInfo["endGate"], false, true);
		endGate = Object.Instantiate(prefab).GetComponent<EndGate>();
		endGate.transform.localPosition = track.GetMiddlePointAt(track.finishLinePosition);
	}

	private void OnDestroy()
	{
		if(finishLine)
		{
			Destroy(finishLine.gameObject);
		}

		finishLine = null;

		if(endGate)
		{
			Destroy(endGate.gameObject);
		}

		endGate = null;

		foreach(AlneZo.Sprite lapLine in lapLines)
		{
			if(lapLine != null && lapLine.gameObject != null)
			{
				Destroy(lapLine.gameObject);
			}
		}
		lapLines.Clear();
	}


	void SetupLine(Track track, Sprite line, float x, float w)
	{
		float height = track.GetInterpolatedHeightAt(x);
		Plane2 plane = track.GetPlaneAt(x);

		const float heightOfDriveAreaBegin = 0.06f;
		const float heightOfDriveAreaEnd = 0.94f;
		// 0.94 - 0.06 = 0.88, so the line covers 88% of the drive area's depth.
		const float heightOfDriveAreaStart = heightOfDriveAreaEnd - heightOfDriveAreaBegin;
		line.transform.rotation = Quaternion.LookRotation(new Vector3(-plane.normal.x, -plane.normal.y), new Vector3(0, 0, 1));

		line.size = new Vector2(w, track.driveAreaWidth * heightOfDriveAreaStart);
		line.ReMesh();

		line.SetTextureScale(new Vector2(1, 2f));

		// The line is lifted 0.01 above the surface and centred in depth at half the drive area
		// width.
		line.transform.localPosition = new Vector3(x, height + 0.01f, -track.driveAreaWidth / 2f);
	}
}
