using System;
using System.IO;

public static class BinaryExt
{
	/// <summary>
	/// Reads an int stored 7 bits per byte, lowest bits first, where a set high bit means another
	/// byte follows (the format BinaryWriter.Write7BitEncodedInt writes).
	/// </summary>
	public static int Read7BitEncodedInt(BinaryReader reader)
	{
		int value = 0;
		int shift = 0;
		byte b;
		do
		{
			if (shift == 35)
			{
				throw new FormatException("Bad 7-bit encoded int");
			}
			b = reader.ReadByte();
			value |= (b & 0x7F) << shift;
			shift += 7;
		}
		while ((b & 0x80) != 0);
		return value;
	}
}
