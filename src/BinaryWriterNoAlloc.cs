using System.IO;

/// <summary>
/// A BinaryWriter that writes numbers through one reused buffer, so writing many values makes no
/// garbage. Values are little-endian, as with BinaryWriter.
/// </summary>
public class BinaryWriterNoAlloc : BinaryWriter
{
	private readonly byte[] buffer = new byte[4];

	public BinaryWriterNoAlloc(Stream output) : base(output)
	{
	}

	public override void Write(int value)
	{
		buffer[0] = (byte)value;
		buffer[1] = (byte)(value >> 8);
		buffer[2] = (byte)(value >> 16);
		buffer[3] = (byte)(value >> 24);
		OutStream.Write(buffer, 0, 4);
	}
}
