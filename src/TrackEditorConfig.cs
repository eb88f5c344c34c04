/*
 * Works out where tracks are stored: by default a Tracks folder inside an editor directory under
 * the home path. If a config.json there names a "tracks path" that can be created, that path is
 * used instead. Errors while reading the config are logged and the default is kept, and both
 * directories are created on access if they are missing.
 */
using System;
using System.IO;
using UnityEngine;

public class TrackEditorConfig
{
	private static TrackEditorConfig m_instance;
	private string m_tracksDir;

	private TrackEditorConfig()
	{
		m_tracksDir = defaultTracksDir;

		var configPath = Path.Combine(editorDir, "config.json");
		if (File.Exists(configPath))
		{
			try
			{
				var config = JSON.LoadFromFile(configPath);
				var tracksPath = (string)config["tracks path"];

				Directory.CreateDirectory(tracksPath);
				if (Directory.Exists(tracksPath))
				{
					m_tracksDir = tracksPath;
				}
			}
			catch (Exception e)
			{
				Debug.LogError(e);
			}
		}
	}

	public static TrackEditorConfig instance
	{
		get
		{
			if (m_instance == null)
			{
				m_instance = new TrackEditorConfig();
			}

			return m_instance;
		}
	}

	public string editorDir
	{
		get
		{
			var path = Paths.Combine(Paths.HomePath, "BMX2TrackEditor");
			Directory.CreateDirectory(path);
			return path;
		}
	}

	public string tracksDir
	{
		get
		{
			if (!Directory.Exists(m_tracksDir))
			{
				Directory.CreateDirectory(m_tracksDir);
			}

			return m_tracksDir;
		}
	}

	private string defaultTracksDir
	{
		get { return Paths.Combine(editorDir, "Tracks"); }
	}
}
