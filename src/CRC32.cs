using System.IO;

/// <summary>
/// The standard CRC-32 (polynomial 0xEDB88320, as in zip files) of a whole stream.
/// </summary>
public static class CRC32
{
	private static readonly uint[] table = CreateTable();

	private static uint[] CreateTable()
	{
		uint[] result = new uint[256];
		for (uint i = 0; i < 256; i++)
		{
			uint crc = i;
			for (int bit = 0; bit < 8; bit++)
			{
				crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
			}
			result[i] = crc;
		}
		return result;
	}

	/// <summary>
	/// Reads from the current position to the end of the stream.
	/// </summary>
	public static uint Compute(Stream stream)
	{
		uint crc = 0xFFFFFFFFu;
		byte[] buffer = new byte[8192];
		int count;
		while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
		{
			for (int i = 0; i < count; i++)
			{
				crc = table[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
			}
		}
		return crc ^ 0xFFFFFFFFu;
	}
}
