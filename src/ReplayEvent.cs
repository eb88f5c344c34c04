/*
 * Holds one recorded event: a type, a timestamp and a payload in a fixed 512-byte buffer. A writer
 * and a reader share that buffer through one stream, so Reset rewinds both, and writerLength
 * reports the bytes written.
 */
using System.IO;

public class ReplayEvent
{
    public BinaryWriter writer { get; private set; }
    public BinaryReader reader { get; private set; }

    public ReplayEventType type;
    public float time;
    public int size;
    private MemoryStream stream;
    public byte[] data = new byte[512];

    public ReplayEvent()
    {
        stream = new MemoryStream(data);
        writer = new BinaryWriter(stream);
        reader = new BinaryReader(stream);
        Reset();
    }

    public void Reset()
    {
        type = ReplayEventType.None;
        time = 0f;
        size = 0;
        stream.Position = 0;
    }

    public int writerLength
    {
        get { return (int)writer.BaseStream.Position; }
    }

}
