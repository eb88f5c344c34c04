using UnityEngine;

namespace Drasania
{
	/// <summary>
	/// Small geometry and easing helpers.
	/// </summary>
	public static class Math
	{
		/// <summary>
		/// Where the line through a1 and a2 crosses the line through b1 and b2, in the XY plane
		/// (z is taken from a1). Parallel lines give a1.
		/// </summary>
		public static Vector3 LineIntersection(Vector3 a1, Vector3 a2, Vector3 b1, Vector3 b2)
		{
			float dax = a2.x - a1.x;
			float day = a2.y - a1.y;
			float dbx = b2.x - b1.x;
			float dby = b2.y - b1.y;
			float denominator = dax * dby - day * dbx;
			if (Mathf.Abs(denominator) < 1e-6f)
			{
				return a1;
			}
			float t = ((b1.x - a1.x) * dby - (b1.y - a1.y) * dbx) / denominator;
			return new Vector3(a1.x + t * dax, a1.y + t * day, a1.z);
		}

		/// <summary>
		/// The rotation's angle about the Z axis, in radians, in (-pi, pi].
		/// </summary>
		public static float GetEulerAngleZ(Quaternion rotation)
		{
			float sinZ = 2f * (rotation.w * rotation.z + rotation.x * rotation.y);
			float cosZ = 1f - 2f * (rotation.y * rotation.y + rotation.z * rotation.z);
			return Mathf.Atan2(sinZ, cosZ);
		}

		/// <summary>
		/// Position of item index in a row of count items spaced spacing apart, centred on zero:
		/// three items at spacing 10 sit at -10, 0 and 10.
		/// </summary>
		public static float CenteredList(int index, int count, float spacing)
		{
			return (index - (count - 1) * 0.5f) * spacing;
		}

		/// <summary>
		/// Remainder that is never negative: Mod(-1, 4) is 3.
		/// </summary>
		public static int Mod(int value, int modulus)
		{
			if (modulus == 0)
			{
				return 0;
			}
			int result = value % modulus;
			return result < 0 ? result + System.Math.Abs(modulus) : result;
		}

		/// <summary>
		/// One smooth pulse over t in [0, 1]: 0 at both ends and 1 in the middle, with zero slope at
		/// the ends, so a progress that wraps from 1 back to 0 stays continuous.
		/// </summary>
		public static float SmoothInOut(float t)
		{
			return 0.5f - 0.5f * Mathf.Cos(t * 2f * Mathf.PI);
		}
	}
}
