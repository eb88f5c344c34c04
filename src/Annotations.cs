/*
 * Keeps coloured sign markers for a track and stores them in a .json-named file per board id in a
 * documents subfolder. Start loads the current track's file, and each stored entry becomes a
 * sprite child of this object plus an entry in the list. Callers may add signs with press or click
 * callbacks. SaveAnnotations writes the whole list back to that track's file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class Annotations : MonoBehaviour
{
	/// <summary>
	/// Creates the folder on every read so callers can write into it directly; CreateDirectory does
	/// nothing if it already exists.
	/// </summary>
	private string pathSaveDirectory
	{
		get
		{
			var directoryPath = Path.Combine(Paths.DocumentsPath, "Annotations");
			Directory.CreateDirectory(directoryPath);
			return directoryPath;
		}
	}

	[SerializeField]
	private UIAtlas signAtlas;

	/// <summary>
	/// Stored in files by name, not by number, so renaming a member breaks loading of saved
	/// entries.
	/// </summary>
	public enum AnnotationType
	{
		Green = 1,
		Blue = 2,
		Red = 3
	}

	public class TrackAnnotation
	{
		public TrackAnnotation(AnnotationType signType, Vector3 position)
		{
			this.signType = signType;
			this.position = position;
		}

		public AnnotationType signType { get; private set; }
		public Vector3 position { get; private set; }

		/// <summary>
		/// Reads the name written by the explicit conversion below; z is not stored, so a loaded
		/// position always has a z of 0.
		/// </summary>
		public static TrackAnnotation Create(MutableDictionary dict)
		{
			var signType = (AnnotationType)Enum.Parse(typeof(AnnotationType), (string)dict["signType"]);
			var x = (float)dict["x"];
			var y = (float)dict["y"];
			return new TrackAnnotation(signType, new Vector3(x, y));
		}

		public static explicit operator MutableDictionary(TrackAnnotation annotation)
		{
			return new MutableDictionary
			{
				["signType"] = annotation.signType.ToString(),
				["x"] = annotation.position.x,
				["y"] = annotation.position.y
			};
		}
	}

	private List<TrackAnnotation> annotations = new List<TrackAnnotation>();

	private void Start()
	{
		if (GameSystem.hasInstance)
		{
			LoadAnnotations(GameSystem.instance.currentTrackDescriptor);
			var panel = GetComponent<UIPanel>();
			if (panel != null)
				panel.widgetsAreStatic = true;
		}
	}

	public GameObject AddAnnotation(AnnotationType signType, Vector3 position,
		Func<AnnotationSign, bool> onPress = null,
		Func<AnnotationSign, bool> onClick = null)
	{
		return AddAnnotation(new TrackAnnotation(signType, position), onPress, onClick);
	}

	private GameObject AddAnnotation(TrackAnnotation annotation,
		Func<AnnotationSign, bool> onPress = null,
		Func<AnnotationSign, bool> onClick = null)
	{
		GameObject sign = null;
		string spriteName = null;
		// An unmatched sign type gets no sprite but is still added to the list, so it is saved.
		switch (annotation.signType)
		{
			case AnnotationType.Green:
				spriteName = "green";
				break;
			case AnnotationType.Blue:
				spriteName = "blue";
				break;
			case AnnotationType.Red:
				spriteName = "red";
				break;
		}
		if (spriteName != null)
		{
			var spriteSign = NGUITools.AddSprite(gameObject, signAtlas, spriteName);
			sign = spriteSign.gameObject;
			GameObjectTools.AddChild(transform, sign.transform);
			sign.transform.position = annotation.position;
		}

		annotations.Add(annotation);

		// A callback that returns true drops the entry from the saved list; the sign object itself
		// stays in the scene.
		if (onPress != null || onClick != null)
		{
			NGUITools.AddWidgetCollider(sign);
			var annotationSign = sign.AddComponent<AnnotationSign>();
			if (onPress != null)
				annotationSign.onPress += (AnnotationSign o) => { if (onPress(o)) annotations.Remove(annotation); };
			if (onClick != null)
				annotationSign.onClick += (AnnotationSign o) => { if (onClick(o)) annotations.Remove(annotation); };
		}

		return sign;
	}

	/// <summary>
	/// Only the press callback is attached to loaded signs.
	/// </summary>
	private void AddAnnotations(List<TrackAnnotation> annotations,
		Func<AnnotationSign, bool> onPress)
	{
		foreach (var annotation in annotations)
		{
			AddAnnotation(annotation, onPress);
		}
	}

	private string GetFilename(TrackDescriptor trackDesc)
	{
		// A null result means the track has no board id; otherwise the id has invalid path
		// characters removed first.
		return (trackDesc.boardId.id != null) ? Path.Combine(pathSaveDirectory, (Paths.RemoveInvalidCharacters(trackDesc.boardId.id) + ".json")) : null;
	}

	public void LoadAnnotations(TrackDescriptor trackDesc, Func<AnnotationSign, bool> onPress = null)
	{

		// Shadows the field; entries read here reach the field only through AddAnnotations.
		var annotations = new List<TrackAnnotation>();

		// No board id or no file returns early and keeps this object alive, while a file that
		// yields no valid entries destroys it.
		if (trackDesc.boardId.id == null)
			return;

		try
		{
			string path = GetFilename(trackDesc);
			if (String.IsNullOrEmpty(path) || !File.Exists(path))
				return;
			var dict = new MutableDictionary(path);
			MutableDictionary.Array dictAnnotations = (MutableDictionary.Array)dict["annotations"];
			for (int i = 0; i < dictAnnotations.Count; i++)
			{
				// A bad entry is logged and skipped so the rest still load.
				try
				{
					MutableDictionary dictAnnotation = (MutableDictionary)dictAnnotations[i];
					annotations.Add(TrackAnnotation.Create(dictAnnotation));
				}
				catch (Exception e)
				{
					Debug.LogException(e);
				}
			}
		}
		catch (Exception e)
		{
			Debug.LogException(e);
		}
		// After a failure partway through the file, entries read before it are still shown.
		if (annotations.Count > 0)
		{
			AddAnnotations(annotations, onPress);
		}
		else
			Destroy(gameObject);
	}

	/// <summary>
	/// Writes the whole in-memory list; any exception is logged, not rethrown.
	/// </summary>
	public void SaveAnnotations(TrackDescriptor trackDesc)
	{
		try
		{
			string path = GetFilename(trackDesc);
			var dict = new MutableDictionary();
			MutableDictionary.Array dictAnnotations = new MutableDictionary.Array();
			foreach (var annotation in annotations)
			{
				dictAnnotations.Add((MutableDictionary)annotation);
			}
			dict["annotations"] = dictAnnotations;
			dict.SaveToFile(path);
		}
		catch (Exception e)
		{
			Debug.LogException(e);
		}
	}
}
