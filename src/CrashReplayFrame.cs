/*
 * A crash frame is filled from live ragdolls (CopyFromRagdoll) or from event bytes (ReadFrame),
 * can be blended between two neighbouring frames (Lerp), and is put back onto the ragdolls with
 * Apply. Both arrays hold the rider's bodies first and the bike's four bodies after them, split at
 * riderBodyCount, and every method relies on that order. Write and ReadFrame must stay in step
 * field for field: two count bytes, a three-float origin, then for each body three halves and four
 * shorts.
 */
using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Pose of the crashed rider and bike ragdolls at one moment, stored in a crash replay event.
/// The payload must fit the 512 bytes of a ReplayEvent, so positions are stored relative to the
/// first body as half floats and rotations as four shorts.
/// </summary>
public class CrashReplayFrame
{
	/// <summary>
	/// At most 28 rider bodies fit, because the bike's four are always kept; at full size a frame
	/// writes 2 + 12 + 32 × 14 = 462 bytes.
	/// </summary>
	const int maxBodies = 32;

	Vector3[] positions = new Vector3[maxBodies];
	Quaternion[] rotations = new Quaternion[maxBodies];
	int riderBodyCount;
	int bodyCount;

	static Rigidbody[] BikeBodies(RagdollBike bike)
	{
		// This order fixes where each bike part sits after the rider bodies, and Apply uses the
		// same order, so changing it swaps parts on playback.
		return new Rigidbody[] { bike.ragFrame, bike.ragFrontWheel, bike.ragRearWheel, bike.ragHandle };
	}

	public void CopyFromRagdoll(RagdollRider rider, RagdollBike bike)
	{
		Rigidbody[] bikeBodies = BikeBodies(bike);
		riderBodyCount = Mathf.Min(rider.bodies.Length, maxBodies - bikeBodies.Length);
		bodyCount = riderBodyCount + bikeBodies.Length;
		for (int i = 0; i < riderBodyCount; i++)
		{
			positions[i] = rider.bodies[i].position;
			rotations[i] = rider.bodies[i].rotation;
		}
		for (int i = 0; i < bikeBodies.Length; i++)
		{
			positions[riderBodyCount + i] = bikeBodies[i].position;
			rotations[riderBodyCount + i] = bikeBodies[i].rotation;
		}
	}

	public void Copy(CrashReplayFrame other)
	{
		riderBodyCount = other.riderBodyCount;
		bodyCount = other.bodyCount;
		// Only the used entries are copied; slots past bodyCount keep older values and are never
		// read.
		Array.Copy(other.positions, positions, bodyCount);
		Array.Copy(other.rotations, rotations, bodyCount);
	}

	public CrashReplayFrame Lerp(CrashReplayFrame a, CrashReplayFrame b, float t)
	{
		t = Mathf.Clamp01(t);
		// Frames of different rigs cannot be blended; the earlier one is kept.
		if (a.bodyCount != b.bodyCount || a.riderBodyCount != b.riderBodyCount)
		{
			Copy(t < 1f ? a : b);
			return this;
		}
		riderBodyCount = a.riderBodyCount;
		bodyCount = a.bodyCount;
		// this may be a or b itself: each index is read before it is written, so blending in place
		// works.
		for (int i = 0; i < bodyCount; i++)
		{
			positions[i] = Vector3.Lerp(a.positions[i], b.positions[i], t);
			rotations[i] = Quaternion.Slerp(a.rotations[i], b.rotations[i], t);
		}
		return this;
	}

	public void Apply(RagdollRider rider, RagdollBike bike)
	{
		// Counts are capped by both the frame and the rig, so a frame from a rig with a different
		// number of rider bodies still applies; bike bodies are always read from riderBodyCount
		// onward.
		int count = Mathf.Min(riderBodyCount, rider.bodies.Length);
		for (int i = 0; i < count; i++)
		{
			rider.bodies[i].position = positions[i];
			rider.bodies[i].rotation = rotations[i];
		}
		Rigidbody[] bikeBodies = BikeBodies(bike);
		count = Mathf.Min(bodyCount - riderBodyCount, bikeBodies.Length);
		for (int i = 0; i < count; i++)
		{
			bikeBodies[i].position = positions[riderBodyCount + i];
			bikeBodies[i].rotation = rotations[riderBodyCount + i];
		}
	}

	public void Write(BinaryWriter writer)
	{
		writer.Write((byte)riderBodyCount);
		writer.Write((byte)bodyCount);
		// Offsets from the first body stay small, which keeps half precision usable: an offset
		// near 2 is stored in steps of about 0.002.
		Vector3 origin = bodyCount > 0 ? positions[0] : Vector3.zero;
		writer.Write(origin.x);
		writer.Write(origin.y);
		writer.Write(origin.z);
		for (int i = 0; i < bodyCount; i++)
		{
			Vector3 p = positions[i] - origin;
			writer.Write((Half)p.x);
			writer.Write((Half)p.y);
			writer.Write((Half)p.z);
			Quaternion q = rotations[i];
			writer.Write(PackUnit(q.x));
			writer.Write(PackUnit(q.y));
			writer.Write(PackUnit(q.z));
			writer.Write(PackUnit(q.w));
		}
	}

	/// <summary>
	/// Reads a frame from a crash event's payload, from its start.
	/// </summary>
	public void ReadFrame(BinaryReader reader)
	{
		reader.BaseStream.Position = 0;
		riderBodyCount = reader.ReadByte();
		bodyCount = Mathf.Min(reader.ReadByte(), maxBodies);
		float x = reader.ReadSingle();
		float y = reader.ReadSingle();
		float z = reader.ReadSingle();
		Vector3 origin = new Vector3(x, y, z);
		for (int i = 0; i < bodyCount; i++)
		{
			float px = (float)reader.ReadHalf();
			float py = (float)reader.ReadHalf();
			float pz = (float)reader.ReadHalf();
			positions[i] = origin + new Vector3(px, py, pz);
			float qx = UnpackUnit(reader.ReadInt16());
			float qy = UnpackUnit(reader.ReadInt16());
			float qz = UnpackUnit(reader.ReadInt16());
			float qw = UnpackUnit(reader.ReadInt16());
			rotations[i] = new Quaternion(qx, qy, qz, qw);
		}
	}

	static short PackUnit(float value)
	{
		// Scales [-1, 1] to the full short range: 0.5 becomes 16384 and unpacks to about 0.50002.
		return (short)Mathf.RoundToInt(Mathf.Clamp(value, -1f, 1f) * short.MaxValue);
	}

	static float UnpackUnit(short value)
	{
		return value / (float)short.MaxValue;
	}
}
