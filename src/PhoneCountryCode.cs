/*
 * Maps a two-letter region code, such as "DE", to that region's international dialling prefix,
 * such as "49", using one large switch. The result has no leading "+" and is 1 to 3 digits long.
 * Several regions share a prefix through stacked case labels, so the mapping cannot be reversed.
 * Any code that is not listed yields an empty string rather than an exception. Get is static, so
 * callers use it without attaching the component to a GameObject.
 */
using UnityEngine;
using System.Collections.Generic;

// List taken from http://en.wikipedia.org/wiki/Country_calling_codes

public class PhoneCountryCode : MonoBehaviour {
	
	private static Dictionary<string, int> mDictionary;
	
	/// <summary>
	/// Matching is exact and case-sensitive because a C# string switch compares ordinally. For
	/// example, "US" returns "1" but "us" or " US" returns the empty string. A null argument
	/// matches no case label and also falls through to the empty-string return instead of throwing.
	/// Callers that build a dialable number must add "+" themselves and should treat an empty
	/// result as an unknown region.
	/// </summary>
	public static string Get(string countryCode) {
		switch (countryCode) {
			// North American Numbering Plan
			case "US":
			// Every label in this group falls through to the same return, so all of these regions
			// give "1". Given only the returned prefix, a caller cannot tell, for example, Canada
			// from Jamaica.
			case "AG":
			case "AI":
			case "AS":
			case "BB":
			case "BM":
			case "BS":
			case "CA":
			case "DM":
			case "DO": // Dominican Republic
			case "GD":
			case "GU":
			case "JM":
			case "KN":
			case "KY":
			case "LC":
			case "MP":
			case "MS":
			case "PR":
			case "SX":
			case "TC":
			case "TT":
			case "VC":
			case "VG":
			case "VI":
				return "1";
			// Two regions share "7" here. Any lookup going the other way, from prefix to region,
			// would be ambiguous for this value as well as for "1".
			case "RU": // Russia
			case "KZ": // Kazakhstan
				return "7";
			case "EG":
				return "20";
			case "ZA":
				return "27";
			case "GR":
				return "30";
			case "NL":
				return "31";
			case "BE":
				return "32";
			case "FR":
				return "33";
			case "ES":
				return "34";
			case "HU":
				return "36";
			case "IT": // Italy (+ Vatican City)
			case "VA":
				return "39";
			case "RO":
				return "40";
			case "CH":
				return "41";
			case "AT":
				return "43";
			// Isle of Man, Jersey, Guernsey
			case "GB":
			case "GG":
			case "IM":
			case "JE":
				return "44";
			case "DK":
				return "45";
			case "SE":
				return "46";
			case "NO": // Norway
			case "SJ": // Svalbard, etc.
				return "47";
			case "PL":
				return "48";
			case "DE":
				return "49";
			case "PE":
				return "51";
			case "MX":
				return "52";
			case "CU":
				return "53";
			case "AR":
				return "54";
			case "BR":
				return "55";
			case "CL":
				return "56";
			case "CO":
				return "57";
			case "VE":
				return "58";
			case "MY":
				return "60";
			case "AU": // Australia, Cocos Islands, Christmas Island
			case "CC":
			case "CX":
				return "61";
			case "ID":
				return "62";
			case "PH":
				return "63";
			case "NZ":
				return "64";
			case "SG":
				return "65";
			case "TH":
				return "66";
			case "JP":
				return "81";
			case "KR":
				return "82";
			case "VN":
				return "84";
			case "CN":
				return "86";
			case "TR":
				return "90";
			case "IN":
				return "91";
			case "PK":
				return "92";
			case "AF":
				return "93";
			case "LK":
				return "94";
			case "MM":
				return "95";
			case "IR": // Iran
				return "98";
			// From here the prefixes are three digits long. The returned string is not
			// zero-padded, so its length varies between 1 and 3 characters, and code that splits a
			// full number must not assume a fixed width.
			case "SS":
				return "211";
			case "MA":
			// Both labels return "212", so this code and "MA" give the same prefix.
			case "EH":
				return "212";
			case "DZ":
				return "213";
			case "TN":
				return "216";
			case "LY":
				return "218";
			case "GM":
				return "220";
			case "SN":
				return "221";
			case "MR":
				return "222";
			case "ML":
				return "223";
			case "GN":
				return "224";
			case "CI":
				return "225";
			case "BF":
				return "226";
			case "NE":
				return "227";
			case "TG":
				return "228";
			case "BJ":
				return "229";
			case "MU":
				return "230";
			case "LR":
				return "231";
			case "SL":
				return "232";
			case "GH":
				return "233";
			case "NG":
				return "234";
			case "TD":
				return "235";
			case "CF":
				return "236";
			case "CM":
				return "237";
			case "CV":
				return "238";
			case "ST":
				return "239";
			case "GQ":
				return "240";
			case "GA":
				return "241";
			case "CG":
				return "242";
			case "CD":
				return "243";
			case "AO":
				return "244";
			case "GW":
				return "245";
			case "IO":
				return "246";
			case "AC": // Ascension Island, St. Helena, Tristan da Cunha
				return "247";
			case "SC":
				return "248";
			case "SD":
				return "249";
			case "RW":
				return "250";
			case "ET":
				return "251";
			case "SO":
				return "252";
			case "DJ":
				return "253";
			case "KE":
				return "254";
			case "TZ":
				return "255";
			case "UG":
				return "256";
			case "BI":
				return "257";
			case "MZ":
				return "258";
			case "ZM":
				return "260";
			case "MG":
				return "261";
			// "RE" and "YT" share "262" through fall-through.
			case "RE":
			case "YT": // Mayotte
				return "262";
			case "ZW":
				return "263";
			case "NA":
				return "264";
			case "MW":
				return "265";
			case "LS":
				return "266";
			case "BW":
				return "267";
			case "SZ":
				return "268";
			case "KM":
				return "269";
			// "SH" and "TA" are grouped under "290", while "AC" on its own case above returns
			// "247". Each label returns only the value of the group it sits in.
			case "SH":
			case "TA":
				return "290";
			case "ER":
				return "291";
			case "AW":
				return "297";
			case "FO":
				return "298";
			case "GL":
				return "299";
			case "GI":
				return "350";
			case "PT":
				return "351";
			case "LU":
				return "352";
			case "IE":
				return "353";
			case "IS":
				return "354";
			case "AL":
				return "355";
			case "MT":
				return "356";
			case "CY":
				return "357";
			case "FI":
			// This code falls through to Finland's return and shares "358".
			case "AX":
				return "358";
			case "BG":
				return "359";
			case "LT":
				return "370";
			case "LV":
				return "371";
			case "EE":
				return "372";
			case "MD":
				return "373";
			case "AM":
				return "374";
			case "BY":
				return "375";
			case "AD":
				return "376";
			case "MC":
				return "377";
			case "SM":
				return "378";
			case "UA":
				return "380";
			case "RS":
				return "381";
			case "ME":
				return "382";
			case "HR":
				return "385";
			case "SI":
				return "386";
			case "BA":
				return "387";
			case "MK":
				return "389";
			case "CZ":
				return "420";
			case "SK":
				return "421";
			case "LI":
				return "423";
			case "FK":
				return "500";
			case "BZ":
				return "501";
			case "GT":
				return "502";
			case "SV":
				return "503";
			case "HN":
				return "504";
			case "NI":
				return "505";
			case "CR":
				return "506";
			case "PA":
				return "507";
			case "PM":
				return "508";
			case "HT":
				return "509";
			// Guadeloupe, Saint Barthelemy, Saint Martin
			case "GP":
			case "BL":
			case "MF":
				return "590";
			case "BO":
				return "591";
			case "GY":
				return "592";
			case "EC":
				return "593";
			case "GF":
				return "594";
			case "PY":
				return "595";
			case "MQ":
				return "596";
			case "SR":
				return "597";
			case "UY":
				return "598";
			case "CW":
			// Both labels in this group return "599".
			case "BQ": // Bonaire, Sint Eustatius and Saba
				return "599";
			case "TL":
				return "670";
			case "NF":
				return "672";
			case "BN":
				return "673";
			case "NR":
				return "674";
			case "PG":
				return "675";
			case "TO":
				return "676";
			case "SB":
				return "677";
			case "VU":
				return "678";
			case "FJ":
				return "679";
			case "PW":
				return "680";
			case "WF":
				return "681";
			case "CK":
				return "682";
			case "NU":
				return "683";
			case "WS":
				return "685";
			case "KI":
				return "686";
			case "NC":
				return "687";
			case "TV":
				return "688";
			case "PF":
				return "689";
			case "TK":
				return "690";
			case "FM":
				return "691";
			case "MH":
				return "692";
			// The 85x and 88x ranges below are listed individually with no shared groups, so each
			// label maps to exactly one prefix.
			case "KP":
				return "850";
			case "HK":
				return "852";
			case "MO":
				return "853";
			case "KH":
				return "855";
			case "LA":
				return "856";
			case "BD":
				return "880";
			case "TW":
				return "886";
			case "MV":
				return "960";
			case "LB":
				return "961";
			case "JO":
				return "962";
			case "SY":
				return "963";
			case "IQ":
				return "964";
			case "KW":
				return "965";
			case "SA":
				return "966";
			case "YE":
				return "967";
			case "OM":
				return "968";
			case "PS":
				return "970";
			case "AE":
				return "971";
			case "IL":
				return "972";
			case "BH":
				return "973";
			case "QA":
				return "974";
			case "BT":
				return "975";
			case "MN":
				return "976";
			case "NP":
				return "977";
			// The final block covers prefixes in the 99x range, the highest values this method
			// returns. "UZ" gives "998".
			case "TJ":
				return "992";
			case "TM":
				return "993";
			case "AZ":
				return "994";
			case "GE":
				return "995";
			case "KG":
				return "996";
			case "UZ":
				return "998";
		}
		// This line is reached for any input that no case matched, including null, lowercase,
		// three-letter codes and regions not listed above. Callers receive the empty string, never
		// null.
		return string.Empty; // N/A
	}

}
