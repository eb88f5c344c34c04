/*
 * Holds one recorded step of a bike, converts it to and from a binary replay stream, and blends
 * two steps for playback between recorded times. Write emits fixed-length blocks in a set order,
 * and WriteSizes records their lengths once for the file. Read uses the lengths from the file's
 * header to find each block, and Lerp fills a frame from two frames that were read.
 */
using System.IO;
using UnityEngine;

/// <summary>
/// One recorded physics step of a bike: where the bike is, how its wheels spin and how the rider
/// sits. A frame is stored as blocks whose lengths are in the replay's sizes block, so a reader
/// skips what it does not know and keeps defaults for blocks an older file does not have.
/// </summary>
public class BikeReplayFrame
{
	public struct Flags
	{
		public bool isJumping;
		public bool isHoldingDown;
		public bool isThrottling;
		public bool isRearWheelContact;
		public bool isFrontWheelContact;
	}

	public struct Wheel
	{
		public float angularVelocity;
	}

	public struct RiderTransform
	{
		public Vector2 displacement;
		public Quaternion rotation;
	}

	public struct Pedal
	{
		public bool isPedalling;
		public float pedalSpeed;
		public float force;
	}

	// Block lengths written by this version.
	public const int frameSize = 32;
	/// <summary>
	/// Each wheel's block holds one float, its angular velocity; the block appears twice, rear then
	/// front.
	/// </summary>
	public const int wheelSize = 4;
	/// <summary>
	/// One byte of bits: 1 rear contact, 2 front contact, 4 throttling.
	/// </summary>
	public const int dustSize = 1;
	/// <summary>
	/// Rider shoulder offset (two floats) plus body rotation (four floats): 6 × 4 = 24 bytes.
	/// </summary>
	public const int displacementSize = 24;
	/// <summary>
	/// One bool byte plus two floats: 1 + 4 + 4 = 9 bytes.
	/// </summary>
	public const int pedalSize = 9;
	/// <summary>
	/// One byte of bits: 1 jumping, 2 holding down.
	/// </summary>
	public const int flagsSize = 1;

	public float timeSinceStart;
	public Vector2 position;
	public Quaternion rotation = Quaternion.identity;
	public float rearWheelToAssDistanceX;
	public Wheel rearWheel;
	public Wheel frontWheel;
	public Flags flags;
	public RiderTransform riderTransform = new RiderTransform { rotation = Quaternion.identity };
	public Pedal pedal;

	public static void WriteSizes(BinaryWriter writer)
	{
		// Byte length of the six ints that follow, 6 × 4 = 24, written ahead of them.
		writer.Write(6 * 4);
		writer.Write(frameSize);
		writer.Write(wheelSize);
		writer.Write(dustSize);
		writer.Write(displacementSize);
		writer.Write(pedalSize);
		writer.Write(flagsSize);
	}

	public void CopyFromBike(PlayerBike bike, float time)
	{
		timeSinceStart = time;
		position = bike.bikePosition;
		rotation = bike.bikeRotation;
		rearWheelToAssDistanceX = bike.rearWheelToAssDistanceX;
		rearWheel.angularVelocity = bike.rearWheel.angVel;
		frontWheel.angularVelocity = bike.frontWheel.angVel;
		flags.isJumping = bike.isJumping;
		flags.isHoldingDown = bike.bmxBike.gyro.isHoldingDown;
		flags.isThrottling = bike.isThrottling;
		flags.isRearWheelContact = bike.isRearWheelInContact;
		flags.isFrontWheelContact = bike.isFrontWheelInContact;
		riderTransform.displacement = bike.localReferenceShoulderPosition;
		riderTransform.rotation = bike.localReferenceBodyRotation;
		pedal.isPedalling = bike.isPedalling;
		pedal.pedalSpeed = bike.pedalSpeed;
		pedal.force = bike.pedalForce;
	}

	public void Write(BinaryWriter writer)
	{
		// Blocks go out in the order Read expects them: frame (4 + 8 + 16 + 4 = 32 bytes), rear
		// wheel, front wheel, contact bits, rider, pedal, flag bits.
		writer.Write(timeSinceStart);
		WriteVector(writer, position);
		WriteQuaternion(writer, rotation);
		writer.Write(rearWheelToAssDistanceX);

		writer.Write(rearWheel.angularVelocity);
		writer.Write(frontWheel.angularVelocity);

		writer.Write((byte)((flags.isRearWheelContact ? 1 : 0) | (flags.isFrontWheelContact ? 2 : 0) | (flags.isThrottling ? 4 : 0)));

		WriteVector(writer, riderTransform.displacement);
		WriteQuaternion(writer, riderTransform.rotation);

		writer.Write(pedal.isPedalling);
		writer.Write(pedal.pedalSpeed);
		writer.Write(pedal.force);

		// The jump and hold-down bits sit in their own final block, apart from the contact bits
		// above.
		writer.Write((byte)((flags.isJumping ? 1 : 0) | (flags.isHoldingDown ? 2 : 0)));
	}

	public void Read(BinaryReader reader, Replay.Header header)
	{
		Replay.Header.Sizes sizes = header.sizes;
		Stream stream = reader.BaseStream;

		// For each block, note where it starts, read it only if the file's block is at least as
		// long as this version writes, then seek to start plus the file's length. Extra bytes in a
		// longer block are skipped, and a shorter or zero-length block leaves the fields as they
		// were.
		long start = stream.Position;
		if (sizes.frameSize >= frameSize)
		{
			timeSinceStart = reader.ReadSingle();
			position = ReadVector(reader);
			rotation = ReadQuaternion(reader);
			rearWheelToAssDistanceX = reader.ReadSingle();
		}
		stream.Position = start + sizes.frameSize;

		start = stream.Position;
		// Both wheels use the same stored wheelSize.
		if (sizes.wheelSize >= wheelSize)
			rearWheel.angularVelocity = reader.ReadSingle();
		stream.Position = start + sizes.wheelSize;

		start = stream.Position;
		if (sizes.wheelSize >= wheelSize)
			frontWheel.angularVelocity = reader.ReadSingle();
		stream.Position = start + sizes.wheelSize;

		start = stream.Position;
		if (sizes.dustSize >= dustSize)
		{
			byte bits = reader.ReadByte();
			flags.isRearWheelContact = (bits & 1) != 0;
			flags.isFrontWheelContact = (bits & 2) != 0;
			flags.isThrottling = (bits & 4) != 0;
		}
		stream.Position = start + sizes.dustSize;

		start = stream.Position;
		if (sizes.displacementSize >= displacementSize)
		{
			riderTransform.displacement = ReadVector(reader);
			riderTransform.rotation = ReadQuaternion(reader);
		}
		stream.Position = start + sizes.displacementSize;

		start = stream.Position;
		if (sizes.pedalSize >= pedalSize)
		{
			pedal.isPedalling = reader.ReadBoolean();
			pedal.pedalSpeed = reader.ReadSingle();
			pedal.force = reader.ReadSingle();
		}
		stream.Position = start + sizes.pedalSize;

		start = stream.Position;
		if (sizes.flagsSize >= flagsSize)
		{
			byte bits = reader.ReadByte();
			flags.isJumping = (bits & 1) != 0;
			flags.isHoldingDown = (bits & 2) != 0;
		}
		stream.Position = start + sizes.flagsSize;
	}

	/// <summary>
	/// Sets this frame between a (t = 0) and b (t = 1). Continuous values are blended; on/off
	/// values come from the nearer frame.
	/// </summary>
	public void Lerp(BikeReplayFrame a, BikeReplayFrame b, float t)
	{
		// The clamp keeps an out-of-range t from extrapolating past either frame.
		t = Mathf.Clamp01(t);
		// At exactly 0.5 the on/off values come from b; with t = 0.3, the flags come from a and
		// the position lies 30% of the way from a to b.
		BikeReplayFrame nearest = t < 0.5f ? a : b;

		timeSinceStart = Mathf.Lerp(a.timeSinceStart, b.timeSinceStart, t);
		position = Vector2.Lerp(a.position, b.position, t);
		// Rotations are spherically interpolated rather than blended component by component.
		rotation = Quaternion.Slerp(a.rotation, b.rotation, t);
		rearWheelToAssDistanceX = Mathf.Lerp(a.rearWheelToAssDistanceX, b.rearWheelToAssDistanceX, t);
		rearWheel.angularVelocity = Mathf.Lerp(a.rearWheel.angularVelocity, b.rearWheel.angularVelocity, t);
		frontWheel.angularVelocity = Mathf.Lerp(a.frontWheel.angularVelocity, b.frontWheel.angularVelocity, t);
		flags = nearest.flags;
		riderTransform.displacement = Vector2.Lerp(a.riderTransform.displacement, b.riderTransform.displacement, t);
		riderTransform.rotation = Quaternion.Slerp(a.riderTransform.rotation, b.riderTransform.rotation, t);
		pedal.isPedalling = nearest.pedal.isPedalling;
		pedal.pedalSpeed = Mathf.Lerp(a.pedal.pedalSpeed, b.pedal.pedalSpeed, t);
		pedal.force = Mathf.Lerp(a.pedal.force, b.pedal.force, t);
	}

	/// <summary>
	/// Vectors are stored as x then y, and quaternions as x, y, z, w, each a 4-byte float, matching
	/// the reads below.
	/// </summary>
	static void WriteVector(BinaryWriter writer, Vector2 v)
	{
		writer.Write(v.x);
		writer.Write(v.y);
	}

	static void WriteQuaternion(BinaryWriter writer, Quaternion q)
	{
		writer.Write(q.x);
		writer.Write(q.y);
		writer.Write(q.z);
		writer.Write(q.w);
	}

	static Vector2 ReadVector(BinaryReader reader)
	{
		float x = reader.ReadSingle();
		float y = reader.ReadSingle();
		return new Vector2(x, y);
	}

	static Quaternion ReadQuaternion(BinaryReader reader)
	{
		float x = reader.ReadSingle();
		float y = reader.ReadSingle();
		float z = reader.ReadSingle();
		float w = reader.ReadSingle();
		return new Quaternion(x, y, z, w);
	}
}
