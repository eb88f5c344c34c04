/*
 * Forwards JSON parsing to JSONNode.Parse within this namespace.
 */
using UnityEngine;

namespace com.adjust.sdk.purchase
{
	public static class JSON
	{
		public static JSONNode Parse(string aJSON)
		{
			return JSONNode.Parse(aJSON);
		}
	}
}
