using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Reads and writes the ".track" format that the editor saves. Little-endian binary:
/// magic "TRCK", int32 version, float scale x and y, int32 laps, int32 seed, int32 height count,
/// the heights as int32, int32 item count, then per item int32 type, float x, float y, int32 index,
/// int32 length.
/// </summary>
public class TrackFormat
{
	const int magic = 0x4B435254;
	const int version = 1;

	public TrackFormat()
	{
	}

	public void Save(TrackData data, Stream output)
	{
		// The stream stays open; the caller owns it.
		using (var writer = new BinaryWriter(output, Encoding.UTF8, true))
		{
			writer.Write(magic);
			writer.Write(version);
			writer.Write(data.scale.x);
			writer.Write(data.scale.y);
			writer.Write(data.laps);
			writer.Write(data.seed);

			writer.Write(data.heights.Length);
			for (int i = 0; i < data.heights.Length; i++)
			{
				writer.Write(data.heights[i]);
			}

			List<TrackData.Item> items = data.items ?? new List<TrackData.Item>();
			writer.Write(items.Count);
			foreach (TrackData.Item item in items)
			{
				writer.Write(item.type);
				writer.Write(item.position.x);
				writer.Write(item.position.y);
				writer.Write(item.index);
				writer.Write(item.length);
			}
		}
	}

	/// <summary>
	/// Returns null when the stream does not hold this format.
	/// </summary>
	public TrackData Load(Stream input)
	{
		using (var reader = new BinaryReader(input, Encoding.UTF8, true))
		{
			if (input.Length - input.Position < 8 || reader.ReadInt32() != magic || reader.ReadInt32() > version)
			{
				return null;
			}

			var data = new TrackData();
			data.scale = new Vector2(reader.ReadSingle(), reader.ReadSingle());
			data.laps = reader.ReadInt32();
			data.seed = reader.ReadInt32();

			data.heights = new int[reader.ReadInt32()];
			for (int i = 0; i < data.heights.Length; i++)
			{
				data.heights[i] = reader.ReadInt32();
			}

			int count = reader.ReadInt32();
			for (int i = 0; i < count; i++)
			{
				var item = new TrackData.Item();
				item.type = reader.ReadInt32();
				item.position = new Vector2(reader.ReadSingle(), reader.ReadSingle());
				item.index = reader.ReadInt32();
				item.length = reader.ReadInt32();
				data.items.Add(item);
			}

			return data;
		}
	}
}
