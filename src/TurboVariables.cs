/*
 * Singleton store of named comparable values in two scopes: temporary values kept in memory, and
 * persistent values saved to an encrypted JSON file. Init builds the file path, loads the file,
 * and registers the store with the Synchronizer. Setters notify per-variable listeners. Persistent
 * changes set isDirty, which SaveIfDirty checks. Save serialises each persistent value with its
 * type name, and FromDictionary converts each value back to that type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class TurboVariables : MonoSingleton<TurboVariables>, Synchronizable
{
	/// <summary>
	/// Set only by changes to persistent values; temporary values never mark the store dirty.
	/// </summary>
	public bool isDirty = false;
	public string pathStoreDirectory { get; protected set; }
	public string pathStoreFile { get; protected set; }
	public bool needsUpload { get; set; }
	public bool didLoadFail { get; set; }
	public readonly Dictionary<string, IComparable> tempVariables = new Dictionary<string, IComparable>();
	public readonly Dictionary<string, IComparable> persistentVariables = new Dictionary<string, IComparable>();

	public delegate void OnVariableChanged(string variable);
	/// <summary>
	/// Each variable name maps to its callbacks, which run in the order they were added.
	/// </summary>
	private Dictionary<string, List<OnVariableChanged>> listeners = new Dictionary<string, List<OnVariableChanged>>();	// Variable to list of listeners

	public TurboVariables()
	{
	}

	public bool isPublic
	{
		get
		{
			return false;
		}
	}

	public string identifier
	{
		get
		{
			return "turbo-variables";
		}
	}

	protected override void Init()
	{
		this.pathStoreDirectory = Path.Combine(Paths.DocumentsPath, "Progress");
		this.pathStoreFile = Path.Combine(this.pathStoreDirectory, "turbo-variables.ms");
		// Loading follows the path setup because Load reads pathStoreFile.
		Load();
		DontDestroyOnLoad(this);
		MonoSingleton<Synchronizer>.instance.AddSynchronizeable(this);
	}

	protected override void OnDestroy()
	{
		if (MonoSingleton<Synchronizer>.hasInstance)
		{
			MonoSingleton<Synchronizer>.instance.RemoveSynchronizeable(this);
		}
		base.OnDestroy();
	}

	public void AddListener(string variable, OnVariableChanged callback)
	{
		if (!listeners.ContainsKey(variable))
		{
			listeners[variable] = new List<OnVariableChanged>();
		}
		listeners[variable].Add(callback);
	}

	public void SetTempVariable(string variable, IComparable value)
	{
		SetVariable(variable, false, value);
	}

	public void SetPersistentVariable(string variable, IComparable value)
	{
		SetVariable(variable, true, value);
	}

	/// <summary>
	/// Setting a persistent variable to a value equal to the stored one returns early, so it
	/// neither dirties the store nor notifies listeners. Temporary variables always overwrite and
	/// notify.
	/// </summary>
	public void SetVariable(string variable, bool isPersistent, IComparable value)
	{
		if (isPersistent)
		{
			IComparable prev;
			if (this.persistentVariables.TryGetValue(variable, out prev))
			{
				if (prev.CompareTo(value) == 0)
				{
					return;
				}
			}

			this.persistentVariables[variable] = value;
			this.isDirty = true;
		}
		else
		{
			this.tempVariables[variable] = value;
		}

		// Listeners run synchronously after the value is stored, so they can read the new value.
		if (listeners.ContainsKey(variable))
		{
			foreach (var listener in listeners[variable])
			{
				listener(variable);
			}
		}
	}

	public IComparable GetTempVariable(string variable)
	{
		return this.GetVariable(variable, isPersistent: false);
	}

	public IComparable GetPersistentVariable(string variable)
	{
		return this.GetVariable(variable, isPersistent: true);
	}

	public IComparable GetVariable(string variable, bool isPersistent)
	{
		IComparable value;
		if (isPersistent)
		{
			if (this.persistentVariables.TryGetValue(variable, out value))
			{
				return value;
			}
		}
		else
		{
			if (this.tempVariables.TryGetValue(variable, out value))
			{
				return value;
			}
		}
		return null;
	}

	public T GetTempVariable<T>(string variable, T defaultValue = default(T)) where T : IComparable
	{
		return this.GetVariable<T>(variable, isPersistent: false, defaultValue: defaultValue);
	}

	public T GetPersistentVariable<T>(string variable, T defaultValue = default(T)) where T : IComparable
	{
		return this.GetVariable<T>(variable, isPersistent: true, defaultValue: defaultValue);
	}

	public T GetVariable<T>(string variable, bool isPersistent, T defaultValue = default(T)) where T : IComparable
	{
		IComparable value = this.GetVariable(variable, isPersistent);
		return GetValueAs<T>(value, defaultValue: defaultValue, variableName: variable);
	}

	/// <summary>
	/// A null value returns defaultValue. Otherwise Convert.ChangeType is tried first, for example
	/// turning a stored long 5 into int 5. If that fails, a warning is logged and the value is
	/// converted through the MutableDictionary wrapper, based on the target's TypeCode. An unlisted
	/// target type throws.
	/// </summary>
	public static T GetValueAs<T>(IComparable value, T defaultValue = default(T), string variableName = "n/a") where T : IComparable
	{
		if (value != null)
		{
			try
			{
				return (T)Convert.ChangeType(value, typeof(T));
			}
			catch
			{
				Debug.LogWarning("type mismatch, using slow but working code for variable: " + variableName);
				Type type = typeof(T);
				switch (Type.GetTypeCode(type))
				{
					case TypeCode.String:
						return (T)(object)(string)MutableDictionary.Wrapper_DoNotUseDirectly.CreateWrapperFromObject(value);
					case TypeCode.Int16:
					case TypeCode.UInt16:
					case TypeCode.Int32:
					case TypeCode.UInt32:
						return (T)(object)(int)MutableDictionary.Wrapper_DoNotUseDirectly.CreateWrapperFromObject(value);
					case TypeCode.Int64:
					case TypeCode.UInt64:
						return (T)(object)(long)MutableDictionary.Wrapper_DoNotUseDirectly.CreateWrapperFromObject(value);
					case TypeCode.Boolean:
						return (T)(object)(bool)MutableDictionary.Wrapper_DoNotUseDirectly.CreateWrapperFromObject(value);
					case TypeCode.Single:
						return (T)(object)(float)MutableDictionary.Wrapper_DoNotUseDirectly.CreateWrapperFromObject(value);
					case TypeCode.Double:
						return (T)(object)(double)MutableDictionary.Wrapper_DoNotUseDirectly.CreateWrapperFromObject(value);
					default:
						throw new Exception("type (" + type + ") not recognized");
				}
			}
		}

		return defaultValue;
	}

	public void RemovePersistentVariable(string variable)
	{
		if (this.persistentVariables.Remove(variable))
		{
			this.isDirty = true;
		}
	}

	public void WipeTempVariables()
	{
		this.tempVariables.Clear();
	}

	/// <summary>
	/// The flag is cleared before saving and the result reports whether a save was attempted. Save
	/// logs write errors instead of throwing.
	/// </summary>
	public bool SaveIfDirty()
	{
		bool needsSaving = this.isDirty;
		if (needsSaving)
		{
			this.isDirty = false;
			Save();
		}
		return needsSaving;
	}

	#region IO

	/// <summary>
	/// A missing file leaves the store empty. A failed read logs the error, sets didLoadFail, and
	/// keeps whatever entries were read before the failure.
	/// </summary>
	public void Load()
	{
		if (ZipUtil.FileExists(this.pathStoreFile))
		{
			try
			{
				Dictionary<string, object> dictionary = ZipUtil.LoadJSONEncrypted(this.pathStoreFile);
				FromDictionary(dictionary);
			}
			catch (Exception ex)
			{
				Debug.LogException(ex);
				this.didLoadFail = true;
			}
		}
	}

	public void Save(bool upload = true)
	{
		if (upload)
		{
			// needsUpload is only set here and is persisted with the data.
			this.needsUpload = true;
		}

		try
		{
			Directory.CreateDirectory(this.pathStoreDirectory);

			Dictionary<string, object> dictionary = AsDictionary();
			ZipUtil.SaveJSONEncrypted(dictionary, this.pathStoreFile);
		}
		catch (Exception ex)
		{
			Debug.LogException(ex);
		}
	}

	public void FromDictionary(Dictionary<string, object> dictionary)
	{
		// Persistent entries are replaced, not merged; temporary variables are left untouched.
		persistentVariables.Clear();
		MutableDictionary md = new MutableDictionary(dictionary);
		foreach (MutableDictionary variableHash in (MutableDictionary.Array)md["persistent"])
		{
			object value = variableHash.hashtable["value"];
			string typeName = (string)variableHash["type"];
			// The saved type name restores the original type, so a value read back as a different
			// numeric type is converted to the saved type. If the name cannot be resolved, or the
			// conversion fails, the raw value is kept.
			Type type = Type.GetType(typeName);
			if (type != null)
			{
				try
				{
					value = Convert.ChangeType(value, type);
				}
				catch (Exception ex)
				{
					Debug.LogException(ex);
				}
			}
			persistentVariables[(string)variableHash["variable"]] = (IComparable)value;
		}

		needsUpload = (bool)md["needsUpload"];
	}

	public Dictionary<string, object> AsDictionary()
	{
		try
		{
			MutableDictionary md = new MutableDictionary();
			MutableDictionary.Array persistent = new MutableDictionary.Array();
			foreach (var kv in this.persistentVariables)
			{
				MutableDictionary variableHash = new MutableDictionary();
				variableHash["variable"] = kv.Key;
				IComparable value = kv.Value;
				// Added through the raw hashtable, and the concrete type's full name is recorded
				// so that FromDictionary can convert the value back.
				variableHash.hashtable.Add("value", value);
				variableHash["type"] = value.GetType().FullName;
				persistent.Add(variableHash);
			}
			md["persistent"] = persistent;
			md["needsUpload"] = this.needsUpload;
			return md.hashtable;
		}
		catch (Exception ex)
		{
			Debug.LogException(ex);
			// The exception is logged and rethrown, so Save reports it through its own catch.
			throw ex;
		}
	}

	/// <summary>
	/// Only the file is deleted; the in-memory dictionaries keep their values.
	/// </summary>
	public void Wipe()
	{
		Paths.DeleteSafely(this.pathStoreFile);
	}

	#endregion
}
