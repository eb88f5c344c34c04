using System.Collections.Generic;

/// <summary>
/// A piece of the player's progress that the Synchronizer keeps in the cloud under identifier:
/// AsDictionary is uploaded, FromDictionary applies a downloaded copy.
/// </summary>
public interface Synchronizable
{
	string identifier { get; }
	bool needsUpload { get; set; }
	bool didLoadFail { get; set; }
	bool isPublic { get; }

	Dictionary<string, object> AsDictionary();
	void FromDictionary(Dictionary<string, object> dictionary);
	// The Synchronizer calls Save() after an upload or a download: that only stores the data, so
	// through this interface nothing is flagged for another upload unless asked.
	void Save(bool upload = false);
	void Wipe();
}
