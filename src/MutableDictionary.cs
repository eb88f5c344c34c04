using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

/// <summary>
/// A JSON object that is read and changed by key. The indexer hands out a wrapper that converts to
/// the wanted type with a cast, e.g. (string)dict["name"] or (MutableDictionary.Array)dict["list"].
/// A missing key gives a wrapper of null: it casts to a null string, MutableDictionary or Array, and
/// a cast to a value type throws. Nested objects and arrays share their storage with the parent, so
/// changes made through them show in the parent.
/// </summary>
public class MutableDictionary
{
	public Dictionary<string, object> hashtable { get; private set; }

	public MutableDictionary()
	{
		hashtable = new Dictionary<string, object>();
	}

	public MutableDictionary(Dictionary<string, object> dictionary)
	{
		hashtable = dictionary ?? new Dictionary<string, object>();
	}

	public MutableDictionary(string jsonPath)
	{
		hashtable = JSON.LoadFromFile(jsonPath);
		if (hashtable == null)
		{
			throw new FormatException("No JSON object in file " + jsonPath);
		}
	}

	public MutableDictionary(Stream stream)
	{
		hashtable = JSON.LoadFromStream(stream);
		if (hashtable == null)
		{
			throw new FormatException("No JSON object in stream");
		}
	}

	public Wrapper_DoNotUseDirectly this[string key]
	{
		get
		{
			object value;
			hashtable.TryGetValue(key, out value);
			return new Wrapper_DoNotUseDirectly(value);
		}
		set
		{
			hashtable[key] = value == null ? null : value.val;
		}
	}

	public int Count
	{
		get { return hashtable.Count; }
	}

	public ICollection<string> Keys
	{
		get { return hashtable.Keys; }
	}

	public bool HasKey(string key)
	{
		return hashtable.ContainsKey(key);
	}

	public void SaveToFile(string path)
	{
		JSON.SaveToFile(path, hashtable);
	}

	public string Serialize()
	{
		return JSON.Serialize(hashtable);
	}

	/// <summary>
	/// One value of a MutableDictionary or Array. Numbers convert between their types (a stored
	/// long casts to int or float), and objects and arrays come out as views on the same storage.
	/// </summary>
	public class Wrapper_DoNotUseDirectly
	{
		public object val { get; private set; }

		public Wrapper_DoNotUseDirectly(object val)
		{
			this.val = Unwrap(val);
		}

		public static Wrapper_DoNotUseDirectly CreateWrapperFromObject(object value)
		{
			return new Wrapper_DoNotUseDirectly(value);
		}

		/// <summary>
		/// A missing or null value gives the default; any other value is converted to T.
		/// </summary>
		public T WithDefault<T>(T defaultValue)
		{
			if (val == null)
			{
				return defaultValue;
			}
			if (val is T)
			{
				return (T)val;
			}
			return (T)Convert.ChangeType(val, typeof(T), CultureInfo.InvariantCulture);
		}

		public float floatValue
		{
			get { return (float)this; }
		}

		static object Unwrap(object value)
		{
			if (value is MutableDictionary)
				return ((MutableDictionary)value).hashtable;
			if (value is Array)
				return ((Array)value).list;
			if (value is Wrapper_DoNotUseDirectly)
				return ((Wrapper_DoNotUseDirectly)value).val;
			return value;
		}

		object NotNull(string typeName)
		{
			if (val == null)
			{
				throw new InvalidCastException("A null value cannot be read as " + typeName);
			}
			return val;
		}

		public static implicit operator Wrapper_DoNotUseDirectly(string value) { return new Wrapper_DoNotUseDirectly(value); }
		public static implicit operator Wrapper_DoNotUseDirectly(int value) { return new Wrapper_DoNotUseDirectly(value); }
		public static implicit operator Wrapper_DoNotUseDirectly(long value) { return new Wrapper_DoNotUseDirectly(value); }
		public static implicit operator Wrapper_DoNotUseDirectly(bool value) { return new Wrapper_DoNotUseDirectly(value); }
		public static implicit operator Wrapper_DoNotUseDirectly(float value) { return new Wrapper_DoNotUseDirectly(value); }
		public static implicit operator Wrapper_DoNotUseDirectly(double value) { return new Wrapper_DoNotUseDirectly(value); }
		public static implicit operator Wrapper_DoNotUseDirectly(MutableDictionary value) { return new Wrapper_DoNotUseDirectly(value); }
		public static implicit operator Wrapper_DoNotUseDirectly(Array value) { return new Wrapper_DoNotUseDirectly(value); }

		public static explicit operator string(Wrapper_DoNotUseDirectly wrapper)
		{
			if (wrapper == null || wrapper.val == null)
				return null;
			return wrapper.val as string ?? Convert.ToString(wrapper.val, CultureInfo.InvariantCulture);
		}

		public static explicit operator int(Wrapper_DoNotUseDirectly wrapper)
		{
			return Convert.ToInt32(wrapper.NotNull("int"), CultureInfo.InvariantCulture);
		}

		public static explicit operator long(Wrapper_DoNotUseDirectly wrapper)
		{
			return Convert.ToInt64(wrapper.NotNull("long"), CultureInfo.InvariantCulture);
		}

		public static explicit operator long?(Wrapper_DoNotUseDirectly wrapper)
		{
			if (wrapper == null || wrapper.val == null)
				return null;
			return Convert.ToInt64(wrapper.val, CultureInfo.InvariantCulture);
		}

		public static explicit operator bool(Wrapper_DoNotUseDirectly wrapper)
		{
			return Convert.ToBoolean(wrapper.NotNull("bool"), CultureInfo.InvariantCulture);
		}

		public static explicit operator float(Wrapper_DoNotUseDirectly wrapper)
		{
			return Convert.ToSingle(wrapper.NotNull("float"), CultureInfo.InvariantCulture);
		}

		public static explicit operator double(Wrapper_DoNotUseDirectly wrapper)
		{
			return Convert.ToDouble(wrapper.NotNull("double"), CultureInfo.InvariantCulture);
		}

		public static explicit operator MutableDictionary(Wrapper_DoNotUseDirectly wrapper)
		{
			if (wrapper == null || wrapper.val == null)
				return null;
			Dictionary<string, object> dictionary = wrapper.val as Dictionary<string, object>;
			if (dictionary == null)
				throw new InvalidCastException("A " + wrapper.val.GetType().Name + " is not a JSON object");
			return new MutableDictionary(dictionary);
		}

		public static explicit operator Array(Wrapper_DoNotUseDirectly wrapper)
		{
			if (wrapper == null || wrapper.val == null)
				return null;
			List<object> list = wrapper.val as List<object>;
			if (list == null)
				throw new InvalidCastException("A " + wrapper.val.GetType().Name + " is not a JSON array");
			return new Array(list);
		}
	}

	/// <summary>
	/// A JSON array whose items are read and added as wrappers.
	/// </summary>
	public class Array : IEnumerable<Wrapper_DoNotUseDirectly>
	{
		internal List<object> list { get; private set; }

		public Array()
		{
			list = new List<object>();
		}

		public Array(List<object> list)
		{
			this.list = list ?? new List<object>();
		}

		public int Count
		{
			get { return list.Count; }
		}

		public Wrapper_DoNotUseDirectly this[int index]
		{
			get { return new Wrapper_DoNotUseDirectly(list[index]); }
			set { list[index] = value == null ? null : value.val; }
		}

		public void Add(Wrapper_DoNotUseDirectly value)
		{
			list.Add(value == null ? null : value.val);
		}

		public IEnumerator<Wrapper_DoNotUseDirectly> GetEnumerator()
		{
			foreach (object item in list)
			{
				yield return new Wrapper_DoNotUseDirectly(item);
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
