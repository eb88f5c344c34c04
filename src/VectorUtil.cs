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
}
