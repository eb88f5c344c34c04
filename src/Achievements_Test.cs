/*
 * Validates the shipped achievement definitions. It opens the achievements.ms archive in the
 * achievement system's data-store path, extracts achievements.json into memory, parses it into a
 * MutableDictionary and walks every achievement. Each achievement needs a title, a description
 * unless its display flag is false, and at least one requirement. Each requirement is then checked
 * by its type: an achievement requirement must name an existing achievement, and a variable
 * requirement needs a name and a value of the matching kind. One dictionary is shared across all
 * achievements and records the first type seen for each variable name, so a later use of that name
 * with another type fails.
 */
using UnityEngine;
using System.IO;
using SharpUnit;
using System.Collections.Generic;

public class Achievements_Test : TestCase {
	public override void SetUp () {
	}
	
	public override void TearDown () {

	}
	
	[UnitTest]
	public void CheckAchievements() {
		var baseDir = MonoSingleton<AchievementSystem>.instance.pathAchievementDataStore;
		var targetFilename = "achievements.json";
		
		var achievementsZip = Path.Combine(baseDir, "achievements.ms");
		MutableDictionary achievements = null;
		
		using (var zipStream = File.OpenRead(achievementsZip))
		{
			using (var entry = new MemoryStream())
			{
				// A failed extraction is only logged; the test still goes on to parse the stream
				// instead of stopping here.
				if (!ZipUtil.UnpackFile(targetFilename, zipStream, entry))
				{
					Debug.LogError("Failed to extract: " + targetFilename);
				}
				
				entry.Seek(0, SeekOrigin.Begin); // Ensure data is read from the beginning
				achievements = new MutableDictionary(entry);
			}
		}
		
		// Maps each variable name to the value from its first occurrence; afterwards only that
		// value's runtime type is used, to detect conflicts across achievements.
		Dictionary<string, object> variables = new Dictionary<string, object>();
		
		foreach (string key in achievements.Keys)
		{
			var item = (MutableDictionary)achievements[key];

			string title = (string)item["title"]; // Title
			Assert.False(string.IsNullOrEmpty (title), string.Format("Achievement '{0}' must have a title", key));
			
			// Display falls back to true through WithDefault, so a description is required unless
			// the achievement explicitly turns display off.
			bool showDescription = item["display"].WithDefault(true);
			string description = (string)item["description"]; // Description
			// Fails only when the description is empty and it is shown; a hidden achievement may
			// leave it blank.
			Assert.False(string.IsNullOrEmpty (description) && showDescription, string.Format("Achievement '{0}' must have a description", key));
			
			var requirements = (MutableDictionary.Array)item["requires"]; 
			Assert.True(requirements.Count > 0, string.Format("Achievement '{0}' must have at least 1 requirement", key));

			for (int i = 0; i < requirements.Count; i++)
			{
				var requirement = (MutableDictionary)requirements[i];
				string type = (string)requirement["type"];
				
				// The comparisons are case-sensitive, so a type such as "Bool" falls through to
				// the invalid-type assertion at the end.
				if (type.Equals("achievement")) // Requirement: achievementType (another achievement)
				{
					string value = (string)requirement["value"];
					Assert.False(string.IsNullOrEmpty(value), string.Format("Achievement '{0}' requirements must have a value", key));
					
					// The referenced id is looked up in the same file, so a requirement may point
					// to any achievement in it, whether listed earlier or later.
					var requirementItem = (MutableDictionary)achievements[value];
					Assert.NotNull(requirementItem, string.Format("Required Achievement '{0}' does not exist", value));
				}
				else if (type.Equals ("bool")) // Requirement: Bool Variable 
				{
					string varName = (string)requirement["name"]; // Variable Name
					Assert.False (string.IsNullOrEmpty (varName), "Variable requirements must have a name");				
					// Only the first occurrence of a variable has its value checked and stored;
					// later occurrences only compare against the stored type, so their own values
					// go unchecked.
					if (variables.ContainsKey(varName))
					{
						Assert.True (variables[varName] is bool, string.Format("There is a type conflict on variable '{0}'", varName));
					}
					else
					{
						MutableDictionary.Wrapper_DoNotUseDirectly wrapper = requirement["value"]; 
                        Assert.NotNull (wrapper.val, string.Format ("Variable '{0}' requirements must have a value", varName));
						Assert.True (wrapper.val is bool, string.Format ("Variable '{0}' doesn't appear to be an boolean", varName));
						
						variables.Add (varName, (bool)wrapper);
					}
				}
				else if (type.Equals("int")) // Requirement: Int Variable 
				{
					string varName = (string)requirement["name"]; // Variable Name
					Assert.False (string.IsNullOrEmpty (varName), "Variable requirements must have a name");				
					if (variables.ContainsKey(varName))
					{
						Assert.True (variables[varName] is int, string.Format("There is a type conflict on variable '{0}'", varName));
					}
					else
					{
						MutableDictionary.Wrapper_DoNotUseDirectly wrapper = requirement["value"]; 
                        Assert.NotNull (wrapper.val, string.Format ("Variable '{0}' requirements must have a value", varName));
						// Whole numbers are accepted as int or long; the stored entry goes through
						// the int conversion, so later uses of the name are tested with "is int".
						Assert.True (wrapper.val is int || wrapper.val is long, string.Format ("Variable '{0}' doesn't appear to be an integer", varName));
						
						variables.Add (varName, (int)wrapper);
					}
				}
				else if (type.Equals("float")) // Requirement: Float Variable 
				{
					string varName = (string)requirement["name"]; // Variable Name
					Assert.False (string.IsNullOrEmpty (varName), "Variable requirements must have a name");				
					if (variables.ContainsKey(varName))
					{
						Assert.True (variables[varName] is float, string.Format("There is a type conflict on variable '{0}'", varName));
					}
					else
					{
						MutableDictionary.Wrapper_DoNotUseDirectly wrapper = requirement["value"]; 
                        Assert.NotNull (wrapper.val, string.Format ("Variable '{0}' requirements must have a value", varName));
						// Numbers are accepted as float or double, so a value that the parser
						// returns as an integer fails here; the stored float keeps later type
						// checks on float.
						Assert.True (wrapper.val is float || wrapper.val is double, string.Format ("Variable '{0}' doesn't appear to be an float", varName));
						
						variables.Add (varName, (float)wrapper);
					}
				}
				else if (type.Equals("string")) // Requirement: String Variable 
				{
					string varName = (string)requirement["name"]; // Variable Name
					Assert.False (string.IsNullOrEmpty (varName), "Variable requirements must have a name");				
					if (variables.ContainsKey(varName))
					{
						Assert.True (variables[varName] is string, string.Format("There is a type conflict on variable '{0}'", varName));
					}
					else
					{
						MutableDictionary.Wrapper_DoNotUseDirectly wrapper = requirement["value"]; 
                        Assert.NotNull (wrapper.val, string.Format ("Variable '{0}' requirements must have a value", varName));
						Assert.True (wrapper.val is string, string.Format ("Variable '{0}' doesn't appear to be an string", varName));
						
						variables.Add (varName, (string)wrapper);
					}
				}
				else 
				{
					// Any other type string fails the test, and the message names the offending
					// type.
					Assert.False (true, "Requirement has invalid type: " + type);
				}
			}
			
			
		}
		
		
	}
}
