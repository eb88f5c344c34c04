using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

using UnityEngine;

/// <summary>
/// Reads and writes XML property lists whose root value is a dict. Values map to
/// Dictionary&lt;string, object&gt;, List&lt;object&gt;, string, int, long, float, bool and
/// DateTime.
/// </summary>
public class PropertyListSerializer : MonoBehaviour {
    
    public PropertyListSerializer()
    {
    }
    
    /// <summary>
    /// Loads a plist xml file into a dictionary.
    /// </summary>
    /// <param name="xmlFile">Path to input xml file; throws if the file doesn't exist.</param>
    /// <param name="plist">Dictionary to fill; must not be null.</param>
    public static void LoadPlist(string xmlFile, Dictionary<string, object> plist)
    {
		if(!File.Exists(xmlFile))
		{
			throw new FileNotFoundException("File doesn't exist: " + xmlFile);
		}
		
		var stream = new FileStream(xmlFile, FileMode.Open, FileAccess.Read);
		LoadPlist(stream, plist);
		stream.Close();
		
    }
	
	/// <summary>
	/// Loads a plist xml data stream into a dictionary.
	/// </summary>
	/// <param name="stream">Input stream of plist xml data.</param>
	/// <param name="plist">Dictionary to fill; must not be null.</param>
	public static void LoadPlist(Stream stream, Dictionary<string, object> plist)
	{
		if(plist == null)
			throw new NullReferenceException();
		
		StreamReader reader = new StreamReader(stream);
		var str = reader.ReadToEnd();
		// Closing the reader also closes the passed stream, so the caller cannot read it again
		// afterwards.
		reader.Close();
		LoadPlistFromString(str, plist);
	}
	
	/// <summary>
	/// Loads a plist from a string into a dictionary.
	/// </summary>
	/// <param name="str">String containg plist xml data.</param>
	/// <param name="plist">Dictionary to fill; must not be null.</param>
	public static void LoadPlistFromString(string str, Dictionary<string, object> plist)
	{
		if(plist == null)
			throw new NullReferenceException();
		
		XmlDocument doc = new XmlDocument();
		// With no resolver, external DTDs and entities named by the document are not fetched
		// during loading.
		doc.XmlResolver = null;
		doc.LoadXml(str);
		// The plist element is taken as the last top-level node because the XML declaration and
		// any DOCTYPE come before it.
		var rootNode = doc.LastChild;
		if(rootNode.Name != "plist")
		{
			throw new InvalidPropertyListException();
		}
		
		// A plist element without a version attribute fails here with NullReferenceException, not
		// WrongVersionException.
		var xmlPlistVersion = rootNode.Attributes["version"].Value;
		var reqPlistVersion = "1.0";
		if(xmlPlistVersion != reqPlistVersion)
		{
			throw new WrongVersionException("plist version: " + xmlPlistVersion + ", supported version" + reqPlistVersion);
		}
				
		// Only a dict may be the root value; any other first child, such as an array, is rejected.
		var dictNode = rootNode.FirstChild;
		if(dictNode.Name != "dict")
		{
			throw new InvalidPropertyListException();
		}
		
		LoadDictFromPlistNode(dictNode, plist);
				
	}
	#region Helpers
	
    /// <summary>
    /// Loads a dictionary from a plist dict node.
    /// </summary>
    /// <param name="node">The xml node representing the dict.</param>
    /// <param name="dict">Dictionary to fill.</param>
	private static void LoadDictFromPlistNode(XmlNode node, Dictionary<string, object> dict) {
		if(node == null)
            throw new NullReferenceException("Attempted to load a null plist dict node.");

        if (node.Name != "dict")
            throw new InvalidPropertyListException("Attempted to load an dict from a non-array node type: " + node + ", " + node.Name);

        if (dict == null)
            dict = new Dictionary<string, object>();

        // Children come in pairs (key value)
        var numChildren = node.ChildNodes.Count;
        // Children are read as key/value pairs at i and i + 1. With an odd child count, the
        // trailing child is never read.
        for (int i = 0; (i + 1) < numChildren; i += 2) {
            var keyNode = node.ChildNodes.Item(i);
            var valueNode = node.ChildNodes.Item(i + 1);
            
            if(keyNode.Name == "key") {
				var key = keyNode.InnerText;
				var value = new ValueObject();
				LoadValueFromPlistNode(valueNode, value);
				
                AddKeyValueToDict(dict, key, value);
            } else {
                throw new InvalidPropertyListException("The plist being loaded may be corrupt.");
            }
        }
	}
    
    /// <summary>
    /// Loads a value from a plist value node.
    /// </summary>
    /// <param name="node">The xml node representing the value.</param>
    /// <param name="value_">Holder that will store the value.</param>
    private static void LoadValueFromPlistNode(XmlNode node, ValueObject value_) {
		if(node == null)
            throw new NullReferenceException();

        object x;
        
        // Determine value_ type
        if(node.Name == "string") {
        
            x = node.InnerText;

        } else if(node.Name == "integer") {
        
            long parsed = long.Parse(node.InnerText, System.Globalization.CultureInfo.InvariantCulture);
            // Values that fit in 32 bits load as int and larger ones as long: "42" gives int 42,
            // "3000000000" gives long. Text outside the long range throws OverflowException.
            x = (parsed >= int.MinValue && parsed <= int.MaxValue) ? (object)(int)parsed : parsed;

        } else if(node.Name == "real") {

            // Invariant culture makes "1.5" parse the same under every device locale. Reals always
            // load as float.
            x = float.Parse(node.InnerText, System.Globalization.CultureInfo.InvariantCulture);

        } else if(node.Name == "date") {

            x = DateTime.Parse(node.InnerText);

        } else if(node.Name == "data") {

            // Data content is kept as its raw text, not decoded.
            x= node.InnerText;

        } else if(node.Name == "true") {

            x = true;

        } else if(node.Name == "false") {

            x = false;

        } else if(node.Name == "dict") {

            x = new Dictionary<string, object>();

            LoadDictFromPlistNode(node, (Dictionary<string, object>)x);

        } else if(node.Name == "array") {

            x = new List<object>();

            LoadArrayFromPlistNode(node, (List<object>)x);

        } else {

            throw new InvalidPropertyListException("Attempted to load a value from a non value type node: " + node + ", " + node.Name);

        }

        value_.val = x;
        
    }
    
    /// <summary>
    /// Loads a list from a plist array node.
    /// </summary>
    /// <param name="node">The xml node representing the array.</param>
    /// <param name="array">List to fill.</param>
    private static void LoadArrayFromPlistNode(XmlNode node, List<object> array) {
        if(node == null)
            throw new NullReferenceException();

        if(node.Name != "array")
            throw new ArgumentException("Attempted to load an array from a non-array node type: " + node + ", " + node.Name);

        if(array == null)
            array = new List<object>();

        var numChildren = node.ChildNodes.Count;
        // Every child of an array must be a recognised value element, or loading throws.
        for(int i = 0; i < numChildren; i++) {
            var childNode = node.ChildNodes.Item(i);
            var valueObject = new ValueObject();
            
            LoadValueFromPlistNode(childNode, valueObject);
            
            array.Add(valueObject.val);
        }

    }

    
    /// <summary>
    /// Adds an value to a dictionary in proper format.  Ensures that overlapping values are combined.
    /// </summary>
    /// <param name="dict">The dictionary to add to.</param>
    /// <param name="key">The key corresponding to the given value.</param>
    /// <param name="value_">The value_ to add to the dictionary.</param>
    private static void AddKeyValueToDict(Dictionary<string, object> dict, string key, ValueObject value_) {
        if(dict == null)
            throw new NullReferenceException();
        // An empty key element in the document ends up here and throws ArgumentException.
        if(key == null || key == string.Empty || value_ == null)
            throw new ArgumentException("Invalid arguments");

        // When the key already exists the values are merged rather than the add throwing. A value
        // of a different type replaces the old one with a warning. Two dicts merge key by key, two
        // lists are concatenated, and two scalars of the same type keep the newer one. Example:
        // key "a" given twice as arrays [1] and [2] ends up as [1, 2].
        if(!dict.ContainsKey(key)) {
            dict.Add(key, value_.val);
        } else if(value_.val.GetType() != dict[key].GetType()) {
            Debug.LogWarning("Value type mismatch for overlapping key (will replace old value with new one): " + value_.val  + ", " + dict[key]  + ", " + key);
            dict[key] = value_.val;
        } else if(value_.val is Dictionary<string, object>) {
            var overlapDict = (Dictionary<string, object>)value_.val;
            foreach(var overlappingKey in overlapDict.Keys) {

                // This recursion changes the dictionary already stored under key, so nested
                // duplicates follow the same merge rules at every depth.
                AddKeyValueToDict((Dictionary<string, object>)dict[key], overlappingKey, new ValueObject(overlapDict[overlappingKey]));

            }
        } else if(value_.val is List<object>) {
            var overlapArray = (List<object>)value_.val;
            foreach(var val in overlapArray) {

                ((List<object>)dict[key]).Add(val);

            }
        } else {
            dict[key] = value_.val;
        }
            
    }
    #endregion

	/// <summary>
	/// Thrown when the plist version attribute is anything other than "1.0".
	/// </summary>
	public class WrongVersionException : Exception
	{
		public WrongVersionException()
		{
		}
		
		public WrongVersionException(string message) : base (message)
		{
		}
	}
	
	
	public class InvalidPropertyListException : Exception
	{
		public InvalidPropertyListException()
		{
		}
		
		public InvalidPropertyListException(string message) : base (message)
		{
		}
	}
	
	
	/// <summary>
	/// Mutable holder that the loading helpers use to hand a parsed value back to their caller.
	/// </summary>
	private class ValueObject
	{
		public object val;
		
		public ValueObject(object aVal)
		{
			val = aVal;
		}
		
		public ValueObject()
		{
		}
	}
	

#region PlistSaving
    /// <summary>
    /// Converts a C# object to an xml plist file.
    /// </summary>
    /// <param name="xmlFile">The xml file to save the plist to.</param>
    /// <param name="plist">The object to convert to a plist.</param>
	public static void SavePlistToFile(string xmlFile, Dictionary<string, object> plist)
	{
		if(plist == null)
			throw new NullReferenceException();
		
		// Create a new xml document
		XmlDocument plistDoc = new XmlDocument();
		
		// Create the header
		var xmlHeader = plistDoc.CreateXmlDeclaration("1.0", "UTF-8", null);
		// The declaration must come before the plist element; loading relies on plist being the
		// last top-level node.
		plistDoc.PrependChild(xmlHeader);
		
		// Create the plist node
		var plistNode = plistDoc.CreateNode(XmlNodeType.Element, "plist", null);
		
		// Add the version attribute to the node
		var plistVersion = plistDoc.CreateAttribute("version");
		plistVersion.Value = "1.0";
		
		plistNode.Attributes.Append(plistVersion);
		plistDoc.AppendChild(plistNode);
		
		// Save the dict from the C# object to the plist node
		SaveDictToPlistNode(plistNode, plist);
		
		
		// Save the xml doc to the output file
		StreamWriter writer = new StreamWriter(xmlFile, false, Encoding.UTF8);
		// The declaration says UTF-8 to match the encoding of the writer.
		plistDoc.Save(writer);
		writer.Close();
	}

#region Helpers

    /// <summary>
    /// Loads a dictionary into an xml dict node.
    /// </summary>
    /// <param name="node">The parent node of the dict node.</param>
    /// <param name="dict">The dictionary to convert to xml.</param>
	private static void SaveDictToPlistNode(XmlNode node, Dictionary<string, object> dict)
	{
		if(node == null)
			throw new NullReferenceException();

		// Create a dict element and append it to the node
		var dictNode = node.OwnerDocument.CreateNode(XmlNodeType.Element, "dict", null);
		node.AppendChild(dictNode);
		
		if(dict == null)
		    throw new NullReferenceException();
		
		// Iterate through each key and its corresponding value
		foreach(var key in dict.Keys)
		{
		    // Add the key element to the dictNode
		    var xmlKey = node.OwnerDocument.CreateElement("key");
		    xmlKey.InnerText = key;
		    // The value has to be appended directly after its key, because the loader pairs
		    // sibling nodes by position.
		    dictNode.AppendChild(xmlKey);
		    
		    // Add the value element to the dictNode
		    SaveValueToPlistNode(dictNode, dict[key]);
		    
        }
	}
	
    /// <summary>
    /// Converts an C# value into an xml node and appends the node to a parent node.
    /// </summary>
    /// <param name="node">The parent node of the node to create from the value.</param>
    /// <param name="value_">The value object to convert into an xml node.</param>
	private static void SaveValueToPlistNode(XmlNode node, object value_)
	{
	
        XmlNode valueNode;
		
		// Determine value_ type
        if(value_ is string)
        {
            valueNode = node.OwnerDocument.CreateElement("string");

        }
        else if(IsInteger(value_))
        {

            // short, int and long all save as integer. On load a short comes back as int, and a
            // long comes back as int if it fits.
            valueNode = node.OwnerDocument.CreateElement("integer");

        }
        else if(IsDecimal(value_))
        {

            // float, double and decimal all save as real and load back as float.
            valueNode = node.OwnerDocument.CreateElement("real");

        }
        else if(value_ is System.DateTime)
        {

            valueNode = node.OwnerDocument.CreateElement("date");
            // Dates are converted to UTC and written in the round-trip "o" format.
            valueNode.InnerText = ((System.DateTime)value_).ToUniversalTime().ToString("o");
            node.AppendChild(valueNode);
            return;

        }
        else if(value_ is bool)
        {

            if((bool)value_)
                valueNode = node.OwnerDocument.CreateElement("true");
            else
                valueNode = node.OwnerDocument.CreateElement("false");
                
            node.AppendChild(valueNode);
            return;

        }
        else if(value_ is Dictionary<string, object>)
        {

            // SaveDictToPlistNode creates its own dict element under node, so no valueNode is
            // built here. The list branch below works the same way.
            SaveDictToPlistNode(node, (Dictionary<string, object>)value_);
            return;

        }
        else if(value_ is List<object>)
        {

            SaveArrayToPlistNode(node, (List<object>)value_);
            return;

        }
        else
        {

            // Every other type, null included, is written as data holding its invariant string,
            // and it loads back as a string.
            valueNode = node.OwnerDocument.CreateElement("data");
            
        }
        
        // Invariant culture writes 1.5 as "1.5" rather than "1,5" under locales that use a decimal
        // comma.
        valueNode.InnerText = Convert.ToString(value_, System.Globalization.CultureInfo.InvariantCulture);
        node.AppendChild(valueNode);

	}
	
    /// <summary>
    /// Saves an list (array) to an xml array node.
    /// </summary>
    /// <param name="node">The xml parent node to create the array node from.</param>
    /// <param name="array">The array to convert into an xml node.</param>
	private static void SaveArrayToPlistNode(XmlNode node, List<object> array)
	{
		
		// Create an array node and append it to the node
		var arrayNode = node.OwnerDocument.CreateElement("array");
		node.AppendChild(arrayNode);
		
		// Iteratively add each item of the array to the array node
		foreach(var item in array)
		{
            SaveValueToPlistNode(arrayNode, item);
		}
	}
	
    /// <summary>
    /// Determine whether a generic object is a type of float.
    /// </summary>
    /// <param name="num">The object in question.</param>
    /// <returns><c>true</c> if the object is a float, double, or decimal, <c>false</c> otherwise.</returns>
    private static bool IsDecimal(object num)
    {
        return (num is float || num is double || num is decimal);
    }
    /// <summary>
    /// Determine whether a generic object is a type of integer.
    /// </summary>
    /// <param name="num">The object in question.</param>
    /// <returns><c>true</c> if the object is an short, int, or long, <c>false</c> otherwise.</returns>
    private static bool IsInteger(object num)
    {
        return (num is short || num is int || num is long);
    }
#endregion
#endregion
	
}
