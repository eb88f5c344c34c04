/*
 * Static list helpers. ToString formats an IList as a bracketed, comma-separated string, with an
 * optional per-element delegate. Shuffle reorders a list in place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public static class ArrayUtil {

    public delegate string ToStringDelegate<T>(T value);
    public static string ToString<T>(IList<T> list, ToStringDelegate<T> stringify = null) {
        // A null list gives the text null, and an empty list gives [].
        if (list == null)
            return "null";

        var sb = new StringBuilder();
        sb.Append("[");
        for (var i = 0; i < list.Count; i++) {
            if (i > 0)
                sb.Append(", ");

            var value = list[i];

            if (stringify == null) {
                sb.Append(value);
            }
            else {
                var valueString = stringify(value);
                sb.Append(valueString);
            }
        }
        sb.Append("]");
        return sb.ToString();
    }


    public static void Shuffle<T>(this IList<T> list) {
        var count = list.Count;
        while (count > 1) {
            count--;
            // The int Range excludes its max, so count + 1 lets a slot swap with itself. For
            // example, with 3 items, slot 2 swaps with one of 0..2, then slot 1 with one of 0..1.
            var index = UnityEngine.Random.Range(0, count + 1);
            var returnItem = list[index];
            list[index] = list[count];
            list[count] = returnItem;
        }
    }
}
