using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Parses a track stream by file extension: ".track" (the editor format, TrackFormat), ".trk"
/// (older text format) and ".itrack" (older binary format with 16-bit heights). Returns null when
/// the stream does not parse as the given format.
/// </summary>
public static class TrackLoader
{
	/// <summary>
	/// Scale of the older formats, which do not store one. New editor tracks use half this height
	/// scale.
	/// </summary>
	static readonly Vector2 legacyScale = new Vector2(1.33f, 0.0375f);

	public static TrackData LoadStream(Stream stream, string trackName, string extension)
	{
		TrackData data = null;

		try
		{
			switch (extension)
			{
				case ".track":
					data = new TrackFormat().Load(stream);
					break;
				case ".trk":
					data = LoadTrk(stream);
					break;
				case ".itrack":
					data = LoadITrack(stream);
					break;
			}
		}
		catch (EndOfStreamException)
		{
			data = null;
		}
		catch (FormatException)
		{
			data = null;
		}

		// A profile needs two samples at least to be extended into a track.
		if (data == null || data.heights == null || data.heights.Length < 2)
		{
			Debug.LogWarning("Track \"" + trackName + "\" is not a valid " + extension + " file");
			return null;
		}

		return data;
	}

	/// <summary>
	/// Text: optional "scale x y", "laps n" and "seed n" entries, then the heights as whitespace
	/// separated integers.
	/// </summary>
	static TrackData LoadTrk(Stream stream)
	{
		string text = new StreamReader(stream, Encoding.UTF8, true, 4096, true).ReadToEnd();
		string[] tokens = text.Split(new char[] { ' ', '\t', '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries);

		var data = new TrackData();
		data.scale = legacyScale;
		data.laps = 1;
		var heights = new List<int>();

		for (int i = 0; i < tokens.Length; i++)
		{
			switch (tokens[i])
			{
				case "scale":
					data.scale = new Vector2(ParseFloat(tokens[++i]), ParseFloat(tokens[++i]));
					break;
				case "laps":
					data.laps = int.Parse(tokens[++i], CultureInfo.InvariantCulture);
					break;
				case "seed":
					data.seed = int.Parse(tokens[++i], CultureInfo.InvariantCulture);
					break;
				default:
					heights.Add(int.Parse(tokens[i], CultureInfo.InvariantCulture));
					break;
			}
		}

		data.heights = heights.ToArray();
		return data;
	}

	static float ParseFloat(string s)
	{
		return float.Parse(s, CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Binary: int32 count, then count int16 heights.
	/// </summary>
	static TrackData LoadITrack(Stream stream)
	{
		using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
		{
			int count = reader.ReadInt32();

			if (count < 0 || count * 2L > stream.Length - stream.Position)
			{
				return null;
			}

			var data = new TrackData();
			data.scale = legacyScale;
			data.laps = 1;
			data.heights = new int[count];

			for (int i = 0; i < count; i++)
			{
				data.heights[i] = reader.ReadInt16();
			}

			return data;
		}
	}
}
