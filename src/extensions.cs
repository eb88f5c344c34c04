/*
 * Generic helpers that compare collections element by element, copy streams, and pick a list's
 * median item by key. Both comparisons treat identical references, two nulls included, as equal,
 * and a single null as unequal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public static class Extensions
{
	/// <summary>
	/// Order matters here: [1,2] and [2,1] differ.
	/// </summary>
	public static bool IsContentEqual<TSource>(this IList<TSource> first, IList<TSource> second) where TSource : IEquatable<TSource>
	{
		if ((object)first == (object)second)
		{
			return true;
		}
		if ((object)first == null || (object)second == null)
		{
			return false;
		}
		if (first.Count != second.Count)
		{
			return false;
		}
		for (int i = 0; i < first.Count; i++)
		{
			if (!first[i].Equals(second[i]))
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Order does not matter here: each key of first must be in second with an equal value, and
	/// equal counts make the match two-way. Two null values count as equal.
	/// </summary>
	public static bool IsContentEqual<TKey, TValue>(this IDictionary<TKey, TValue> first, IDictionary<TKey, TValue> second) where TKey : IEquatable<TKey> where TValue : IEquatable<TValue>
	{

		if ((object)first == (object)second)
		{
			return true;
		}
		if ((object)first == null || (object)second == null)
		{
			return false;
		}
		if (first.Count != second.Count)
		{
			return false;
		}
		foreach (KeyValuePair<TKey, TValue> keyValuePair in first)
		{
			TValue b;
			if (!second.TryGetValue(keyValuePair.Key, out b))
			{
				return false;
			}

			if ((object)keyValuePair.Value != null && (object)b != null)
			{
				if (!keyValuePair.Value.Equals(b))
				{
					return false;
				}
			}
			else
			{
				if ((object)keyValuePair.Value != null && (object)b == null)
				{
					return false;
				}

				if ((object)keyValuePair.Value == null && (object)b != null)
				{
					return false;
				}
			}
		}
		return true;
	}

	public static void CopyTo(this Stream src, Stream dest)
	{
		// A seekable source sizes the buffer to what remains, up to 8192 bytes; the loop ends
		// after a Read returns 0.
		int bufferSize = src.CanSeek ? Math.Min((int)(src.Length - src.Position), 8192) : 8192;
		byte[] buffer = new byte[bufferSize];
		int count;
		do
		{
			count = src.Read(buffer, 0, buffer.Length);
			dest.Write(buffer, 0, count);
		}
		while (count != 0);
	}

	public static void CopyTo(this MemoryStream src, Stream dest)
	{
		dest.Write(src.GetBuffer(), (int)src.Position, (int)(src.Length - src.Position));
	}

	public static void CopyTo(this Stream src, MemoryStream dest)
	{
		if (src.CanSeek)
		{
			int position = (int)dest.Position;
			// Grows dest to fit the rest of src after dest.Position and reads straight into its
			// buffer; dest.Position stays put.
			int end = (int)(src.Length - src.Position) + position;
			dest.SetLength(end);
			while (position < end)
			{
				position += src.Read(dest.GetBuffer(), position, end - position);
			}
			return;
		}
		CopyTo(src, (Stream)dest);
	}

	// Another version of 'sortedList.Values.ElementAt(sorted.Count / 2)'
	public static Type Median<Type, Value>(this List<Type> self, Func<Type, Value> value)
	{

		// An empty list gives default. Indices are sorted by key, and Count/2 takes the upper
		// middle: keys [3,1,4,2] sort to 1,2,3,4, so index 2 returns the item keyed 3.
		if (self.Count == 0)
		{
			return default(Type);
		}

		var sorted = new List<KeyValuePair<int, Value>>(self.Count);
		for (int i = 0; i < self.Count; ++i)
		{
			Type t = self[i];
			sorted.Add(new KeyValuePair<int, Value>(i, value(t)));
		}

		sorted = sorted.OrderBy(pair => pair.Value).ToList();

		return self[sorted[sorted.Count / 2].Key];
	}
}
