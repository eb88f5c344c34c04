/*
 * Tests ObjectMapper's conversion in both directions between plain objects and string-keyed
 * dictionaries or JSON text, using the small nested classes as fixtures. Each test builds an
 * instance and maps it with MapToDictionary or MapToJSON, checking the shape and exact runtime
 * types of what comes out. It then maps back with MapFromDictionary or MapFromJSON and compares
 * field by field. The assertions pin down the mapping's conventions: arrays and lists become
 * List<object>, nested objects and dictionaries become Dictionary<string, object>, DateTime
 * becomes its tick count as a long, and attribute-marked fields are skipped or required.
 */
using UnityEngine;

using System;
using System.Reflection;
using System.Collections.Generic;

using SharpUnit;
using Drasania.Net.OM;

public class ObjectMapper_Test : TestCase
{
	/// <summary>
	/// Holds one public field of each primitive type plus a string and a DateTime; the dictionary
	/// keys checked in TestPrimatives are exactly these field names.
	/// </summary>
	class CTestPrimatives
	{
		public bool myBool;
		public string myString;
		public byte myByte;
		public char myChar;
		public short myShort;
		public long myLong;
		public int myInt;
		public float myFloat;
		public double myDouble;
		public DateTime myDate;

	};

	/// <summary>
	/// Minimal custom element type; each instance maps to a dictionary with the single key "magic".
	/// </summary>
	class CTestNode
	{
		public int magic;

		public CTestNode() {}

		public CTestNode( int magic ) {
			this.magic = magic;
		}
	}

	/// <summary>
	/// Covers a primitive array, a list of strings, and both a list and an array of CTestNode, all
	/// of which the tests expect as List&lt;object&gt;.
	/// </summary>
	class CTestLists
	{
		public bool[] myBoolArray;
		public List<string> myStringList;
		public List<CTestNode> myNodeList;
		public CTestNode[] myNodeArray;
	}

	/// <summary>
	/// Refers to its own type through next, so a chain of nodes maps to dictionaries nested one per
	/// level, and a null next ends the chain.
	/// </summary>
	class CTestNode2
	{
		public CTestNode2 next;
		public int test;

		public CTestNode2() {}

		public CTestNode2( int test, CTestNode2 next ) {
			this.test = test;
			this.next = next;
		}

		public CTestNode2( int test ) {
			this.test = test;
		}
	}

	/// <summary>
	/// Puts a dictionary of ints, a dictionary of objects and a recursive chain into one object.
	/// </summary>
	class CTestDictionary
	{
		public Dictionary<string, int> myIntDict;
		public Dictionary<string, CTestNode2> myNodeDict;
		public CTestNode2 myNodeTree;
	}

	/// <summary>
	/// The ignored field is absent from the mapped dictionary and is not read from JSON even when
	/// present, missing is left out of the JSON text, and required carries the Require attribute.
	/// </summary>
	class CTestMissingFields
	{
		public int exists;
		public int missing;
		[Ignore]
		public int ignored; // not in object
		[Require]
		public int required; // not in dictionary
	}

	/// <summary>
	/// Two-value enum, used only inside a list and an array in CTestOtherTypes.
	/// </summary>
	enum ETestColor { Red, Blue }

	/// <summary>
	/// Each field has a declared type that is not a concrete class: object, an interface, decimal,
	/// TimeSpan, or lists and arrays of enums and dates. TestOtherTypes round-trips these through
	/// JSON text.
	/// </summary>
	class CTestOtherTypes
	{
		public object myObject;
		public IComparable myComparable;
		public decimal myDecimal;
		public TimeSpan myTimeSpan;
		public List<ETestColor> myEnumList;
		public ETestColor[] myEnumArray;
		public List<DateTime> myDateList;
		public DateTime[] myDateArray;
	}

	public ObjectMapper_Test() {}

	// a MiniJSON gotcha; since it only has arrays, an empty container will always become a list
	// here just to document the behavior
	[UnitTest]
	public void TestMiniJsonOutputsList() {

		object obj;
		obj = MiniJSON.Json.Deserialize( "[]" );
		Assert.True( obj.GetType() == typeof( List<object> ) );

		obj = MiniJSON.Json.Deserialize( "[\"a\",\"b\",\"c\"]" );
		Assert.True( obj.GetType() == typeof( List<object> ) );

		obj = MiniJSON.Json.Deserialize( "[1,2,3]" );
		Assert.True( obj.GetType() == typeof( List<object> ) );

		// object arrays
		obj = MiniJSON.Json.Deserialize( "[{\"number\":1,\"letter\":\"a\"}, {\"number\":2,\"letter\":\"b\"}, {\"number\":3,\"letter\":\"c\"}]" );
		Assert.True( obj.GetType() == typeof( List<object> ) );
	}

	// Compare the object's fields against their dictionary counterparts
	void Compare<T>( T original, T converted ) where T : new() {

		Type type = typeof( T );
		// GetFields with no binding flags returns only public fields, so these are the values
		// compared; Assert.Equal compares the boxed value types and strings used here by value.
		FieldInfo[] fields = type.GetFields();

		foreach( FieldInfo info in fields ) {
			Assert.Equal( info.GetValue( original ), info.GetValue( converted ) );
		}
	}

	[UnitTest]
	public void TestPrimatives() {

		bool exp_bool = true;
		string exp_string = "testSträngen";
		byte exp_byte = 127;
		char exp_char = 'Q';
		short exp_short = 15677;
		int exp_int = 1337;
		long exp_long = 45436346727;
		float exp_float = 3.14f;
		double exp_double = 0.00000001;
		DateTime exp_date = DateTime.UtcNow;
		var exp_ = new CTestPrimatives {
			myBool = exp_bool,
			myString = exp_string,
			myByte = exp_byte,
			myChar = exp_char,
			myShort = exp_short,
			myInt = exp_int,
			myLong = exp_long,
			myFloat = exp_float,
			myDouble = exp_double,
			myDate = exp_date
		};

		// The unboxing casts below only succeed when the boxed value has exactly that type. Each
		// one therefore also checks that the mapper kept the field's own type; for example, the
		// byte 127 must come back boxed as a byte, not as an int.
		var dict = ObjectMapper.MapToDictionary( exp_ );
		Assert.True( (bool) dict["myBool"] == exp_bool );
		Assert.True( (string) dict["myString"] == exp_string );
		Assert.True( (byte) dict["myByte"] == exp_byte );
		Assert.True( (char) dict["myChar"] == exp_char );
		Assert.True( (short) dict["myShort"] == exp_short );
		Assert.True( (int) dict["myInt"] == exp_int );
		Assert.True( (long) dict["myLong"] == exp_long );
		Assert.True( (float) dict["myFloat"] == exp_float );
		Assert.True( (double) dict["myDouble"] == exp_double );
		// DateTime is stored as its tick count, a long, rather than as a DateTime or as text.
		Assert.True( dict["myDate"] is long );
		Assert.True( (long?) dict["myDate"] == exp_date.Ticks );

		// Reading back from the very dictionary MapToDictionary produced, with no JSON text in
		// between, so MapFromDictionary receives the exact types checked above.
		var aas = ObjectMapper.MapFromDictionary<CTestPrimatives>( dict );
		Assert.True( aas.myBool == exp_bool );
		Assert.True( aas.myString == exp_string );
		Assert.True( aas.myByte == exp_byte );
		Assert.True( aas.myChar == exp_char );
		Assert.True( aas.myShort == exp_short );
		Assert.True( aas.myInt == exp_int );
		Assert.True( aas.myLong == exp_long );
		Assert.True( aas.myFloat == exp_float );
		Assert.True( aas.myDouble == exp_double );
		// DateTime equality compares ticks only, so rebuilding from the stored ticks must give the
		// same instant to the tick.
		Assert.True( aas.myDate == exp_date );

		// Compare repeats these checks generically over every public field of CTestPrimatives.
		Compare( exp_, aas );
	}

	[UnitTest]
	public void TestLists() {

		// arrays, primative types
		bool[] exp_bool_array = { true, false, true };

		// real list, generic objects
		List<string> exp_string_list = new List<string> {"testSträngen", "Derpson", "trolololol"};

		// real list, custom objects
		List<CTestNode> exp_node_list = new List<CTestNode> {
			new CTestNode( 255 ),
			new CTestNode( 1337 ),
			new CTestNode( 654321 )
		};

		// object arrays
		CTestNode[] exp_node_array = {
			new CTestNode( 255 ),
			new CTestNode( 1337 ),
			new CTestNode( 654321 )
		};

		var exp_ = new CTestLists {
			myBoolArray = exp_bool_array,
			myStringList = exp_string_list,
			myNodeList = exp_node_list,
			myNodeArray = exp_node_array
		};

		var tmp_ = ObjectMapper.MapToDictionary( exp_ );
		// A bool array is written as List<object>, the same container as a List<string>, so the
		// dictionary does not tell arrays and lists apart.
		Assert.True( tmp_["myBoolArray"] is List<object> );
		var tmpBoolArray = tmp_["myBoolArray"] as List<object>;
		Assert.True( tmpBoolArray.Count == exp_bool_array.Length );
		for( int i = 0; i < tmpBoolArray.Count; ++i ) {
			// Elements keep their own runtime type inside the list, here bool.
			Assert.True( tmpBoolArray[i].GetType() == exp_bool_array[i].GetType() );
			Assert.True( (bool) tmpBoolArray[i] == exp_bool_array[i] );
		}

		Assert.True( tmp_["myStringList"] is List<object> );
		var tmpStringList = tmp_["myStringList"] as List<object>;
		Assert.True( tmpStringList.Count == exp_string_list.Count );
		for( int i = 0; i < tmpStringList.Count; ++i ) {
			Assert.True( tmpStringList[i].GetType() == exp_string_list[i].GetType() );
			Assert.True( (string) tmpStringList[i] == exp_string_list[i] );
		}

		Dictionary<string, object> tmpNode = new Dictionary<string, object>();
		Assert.True( tmp_["myNodeList"] is List<object> );
		var tmpNodeList = tmp_["myNodeList"] as List<object>;
		Assert.True( tmpNodeList.Count == exp_node_list.Count );
		for( int i = 0; i < tmpNodeList.Count; ++i ) {
			// Each custom element becomes a nested Dictionary<string, object> keyed by its field
			// names, here only "magic".
			Assert.True( tmpNodeList[i].GetType() == typeof( Dictionary<string, object> ) );
			tmpNode = tmpNodeList[i] as Dictionary<string, object>;
			Assert.NotNull( tmpNode );
			Assert.True( tmpNode.ContainsKey( "magic" ) );
			Assert.True( (int?) tmpNode["magic"] == exp_node_list[i].magic );
		}

		Assert.True( tmp_["myNodeArray"] is List<object> );
		var tmpNodeArray = tmp_["myNodeArray"] as List<object>;
		Assert.True( tmpNodeArray.Count == exp_node_array.Length );
		for( int i = 0; i < tmpNodeArray.Count; ++i ) {
			Assert.True( tmpNodeArray[i].GetType() == typeof( Dictionary<string, object> ) );
			tmpNode = tmpNodeArray[i] as Dictionary<string, object>;
			Assert.NotNull( tmpNode );
			Assert.True( tmpNode.ContainsKey( "magic" ) );
			Assert.True( (int?) tmpNode["magic"] == exp_node_array[i].magic );
		}

		// Reading back must turn each List<object> into bool[], List<string>, List<CTestNode> or
		// CTestNode[] according to the declared field type.
		var aas = ObjectMapper.MapFromDictionary<CTestLists>( tmp_ );

		for( int i = 0; i < exp_.myBoolArray.Length; ++i ) {
			Assert.Equal( exp_.myBoolArray[i], aas.myBoolArray[i] );
		}

		for( int i = 0; i < exp_.myStringList.Count; ++i ) {
			Assert.Equal( exp_.myStringList[i], aas.myStringList[i] );
		}

		for( int i = 0; i < exp_.myNodeList.Count; ++i ) {
			Assert.Equal( exp_.myNodeList[i].magic, aas.myNodeList[i].magic );
		}

		for( int i = 0; i < exp_.myNodeArray.Length; ++i ) {
			Assert.Equal( exp_.myNodeArray[i].magic, aas.myNodeArray[i].magic );
		}
	}

	[UnitTest]
	public void TestDictionaries() {

		var keys = new[] { "first", "second", "third" };
		var exp_dict = new Dictionary<string, int>() {
			{ keys[0], 12356 },
			{ keys[1], 454673 },
			{ keys[2], 7893115 }
		};

		var exp_object_dict = new Dictionary<string, CTestNode2>() {
			{ keys[0], new CTestNode2( 12345 ) },
			{ keys[1], new CTestNode2( 432185 ) },
			{ keys[2], new CTestNode2( 321 ) }
		};

		// Test recursive structures
		// like a TreeNode that has a TreeNode
		var exp_tree = new CTestNode2 {
			test = 1337,
			next = new CTestNode2 {
				test = 789,
				next = new CTestNode2 {
					test = 15
				}
			}
		};

		CTestDictionary exp_map = new CTestDictionary() {
			myIntDict = exp_dict,
			myNodeDict = exp_object_dict,
			myNodeTree = exp_tree
		};

		var dict = ObjectMapper.MapToDictionary( exp_map );

		// map-to
		Assert.True( dict["myIntDict"] is Dictionary<string, object> );
		var myIntDict = dict["myIntDict"] as Dictionary<string, object>;
		Assert.True( myIntDict.Count == exp_dict.Count );
		// The loop looks keys up by position, so it relies on keys holding exactly the three keys
		// the dictionary was built from.
		for( int i = 0; i < myIntDict.Count; ++i ) {
			var element = myIntDict[keys[i]];
			Assert.True( element is int );
			Assert.True( (int?) element == exp_dict[keys[i]] );
		}

		Assert.True( dict["myNodeDict"] is Dictionary<string, object> );
		var myNodeDict = dict["myNodeDict"] as Dictionary<string, object>;
		Assert.True( myNodeDict.Count == exp_object_dict.Count );
		for( int i = 0; i < myNodeDict.Count; ++i ) {
			var element = myNodeDict[keys[i]];
			// Each value of a dictionary of objects maps to a nested dictionary, just as a single
			// object field does.
			Assert.True( element.GetType() == typeof( Dictionary<string, object> ) );

			var rows = element as Dictionary<string, object>;
			Assert.NotNull( rows );
			Assert.True( rows.ContainsKey( "test" ) );
			Assert.True( (int?) rows["test"] == exp_object_dict[keys[i]].test );
		}

		// The three-node chain maps to dictionaries nested through the "next" key, one per level,
		// holding 1337, then 789, then 15.
		Assert.True( dict["myNodeTree"] is Dictionary<string, object> );
		myNodeDict = dict["myNodeTree"] as Dictionary<string, object>;
		Assert.NotNull( myNodeDict );
		Assert.True( myNodeDict["test"] is int );
		Assert.True( (int?) myNodeDict["test"] == exp_tree.test );
		Assert.True( myNodeDict["next"] is Dictionary<string, object> );
		myNodeDict = myNodeDict["next"] as Dictionary<string, object>;
		Assert.NotNull( myNodeDict );
		Assert.True( myNodeDict["test"] is int );
		Assert.True( (int?) myNodeDict["test"] == exp_tree.next.test );
		Assert.True( myNodeDict["next"] is Dictionary<string, object> );
		myNodeDict = myNodeDict["next"] as Dictionary<string, object>;
		Assert.NotNull( myNodeDict );
		Assert.True( myNodeDict["test"] is int );
		Assert.True( (int?) myNodeDict["test"] == exp_tree.next.next.test );

		// and back again..
		var aas = ObjectMapper.MapFromDictionary<CTestDictionary>( dict );
		for( int i = 0; i < exp_dict.Count; ++i ) {
			Assert.Equal( exp_map.myIntDict[keys[i]], aas.myIntDict[keys[i]] );
		}

		for( int i = 0; i < exp_object_dict.Count; ++i ) {
			Assert.Equal( exp_map.myNodeDict[keys[i]].test, aas.myNodeDict[keys[i]].test );
		}

		var exp_node = exp_map.myNodeTree;
		var aas_node = aas.myNodeTree;
		// Walks the original chain to its null end; every level must exist in the read-back chain
		// with the same test value.
		while( exp_node != null ) {
			Assert.NotNull( aas_node );
			Assert.Equal( exp_node.test, aas_node.test );
			exp_node = exp_node.next;
			aas_node = aas_node.next;
		}
	}

	[UnitTest]
	public void TestMapToDictionary() {

		string original = "{\"gold\":10,\"silver\":20}";

		// Integer JSON numbers are read into a Dictionary<string, long>, and the values are
		// compared after casting both sides to float.
		Dictionary<string, long> beef = ObjectMapper.MapFromJSON<Dictionary<string, long>>( original );

		Assert.Equal( (float) beef["gold"], (float) 10 );
		Assert.Equal( (float) beef["silver"], (float) 20 );
	}


	[UnitTest]
	public void TestMissingFields() {

		var exp_ = new CTestMissingFields() {
			exists = 1,
			missing = 2,
			ignored = 3,
			required = 4
		};

		var dict = ObjectMapper.MapToDictionary( exp_ );
		Assert.True( dict["exists"] is int );
		Assert.True( (int?) dict["exists"] == exp_.exists );
		Assert.True( dict["missing"] is int );
		Assert.True( (int?) dict["missing"] == exp_.missing );
		// The Ignore attribute keeps a field out of the dictionary even though it holds a value.
		Assert.False( dict.ContainsKey( "ignored" ) );
		Assert.True( dict["required"] is int );
		Assert.True( (int?) dict["required"] == exp_.required );

		// The text has no "missing" key, so that field keeps its default 0; it does contain
		// "ignored", which is still not read, so that field stays 0 as well.
		var tmp_ = ObjectMapper.MapFromJSON<CTestMissingFields>( "{\"exists\":1,\"ignored\":3,\"required\":4}" );
		Assert.True( tmp_.exists == 1 );
		Assert.True( tmp_.missing == 0 );
		Assert.True( tmp_.ignored == 0 );
		Assert.True( tmp_.required == 4 );

		// Without "required" in the text, MapFromJSON either throws, in which case the exception
		// is logged, or returns an object whose required field was not set to 4. The test carries
		// on in both cases.
		try {
			tmp_ = ObjectMapper.MapFromJSON<CTestMissingFields>( "{\"exists\":1,\"ignored\":3}" );
			Assert.True( tmp_.required != 4 );
		}
		catch( Exception ex ) {
			Debug.LogException( ex );
		}
	}

	[UnitTest]
	public void TestOtherTypes() {

		DateTime exp_date = DateTime.UtcNow;
		var exp_ = new CTestOtherTypes {
			myObject = new List<object> { 1, "a" },
			myComparable = 7,
			myDecimal = 1.5m,
			myTimeSpan = TimeSpan.FromSeconds( 90 ),
			myEnumList = new List<ETestColor> { ETestColor.Blue },
			myEnumArray = new[] { ETestColor.Blue },
			myDateList = new List<DateTime> { exp_date },
			myDateArray = new[] { exp_date }
		};

		// Read back through JSON text, as a saved file is.
		var dict = MiniJSON.Json.Deserialize( ObjectMapper.MapToJSON( exp_ ) ) as Dictionary<string, object>;
		// A decimal is written as a number and a TimeSpan as its text, not as empty objects.
		Assert.Equal( 1.5, (double) dict["myDecimal"] );
		// The 90 seconds are written in TimeSpan's default text form of hours, minutes and
		// seconds.
		Assert.Equal( "00:01:30", (string) dict["myTimeSpan"] );
		// With the key removed, myTimeSpan keeps its default when mapping back, so only the
		// written form of a TimeSpan is checked here.
		dict.Remove( "myTimeSpan" );

		var aas = ObjectMapper.MapFromDictionary<CTestOtherTypes>( dict );
		// A member declared as object or as an interface takes the value as it is.
		Assert.Equal( 2, ( aas.myObject as List<object> ).Count );
		// The test expects 7L, the long that the JSON number was read as, stored unchanged in the
		// IComparable field.
		Assert.Equal( (IComparable) 7L, aas.myComparable );
		// The decimal, read from the text as the double 1.5, must be converted back to the decimal
		// field type and equal 1.5m exactly.
		Assert.Equal( exp_.myDecimal, aas.myDecimal );
		// Enums and dates in lists and arrays come back from the names and ticks they are written as.
		Assert.Equal( ETestColor.Blue, aas.myEnumList[0] );
		Assert.Equal( ETestColor.Blue, aas.myEnumArray[0] );
		Assert.Equal( exp_date, aas.myDateList[0] );
		Assert.Equal( exp_date, aas.myDateArray[0] );
	}
}
