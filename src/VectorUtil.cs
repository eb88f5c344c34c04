using UnityEngine;

public static class VectorUtil
{
		#region Stringify.
		/* Return a string representation of a Vector3 with full float displayed */

		public static string ToStringExact (this Vector3 v)
		{
		// String concatenation avoids Vector3.ToString rounding to one decimal place.
		return "(" + v.x + ", " + v.y + ", " + v.z + ")";
		}
		#endregion

		/* The rotation about Z that turns Vector2.right into the direction of v */
		public static Quaternion ToRotation (this Vector2 v)
		{
		return Quaternion.AngleAxis (Mathf.Atan2 (v.y, v.x) * Mathf.Rad2Deg, Vector3.forward);
		}
}
