using System.Collections.Generic;
using System.Text;

/// <summary>
/// Morse code input for cheat codes: dots and dashes, letters separated by spaces (or '/').
/// </summary>
public static class MorseInput
{
	private static readonly Dictionary<char, string> codes = new Dictionary<char, string>
	{
		{ 'A', ".-" }, { 'B', "-..." }, { 'C', "-.-." }, { 'D', "-.." }, { 'E', "." },
		{ 'F', "..-." }, { 'G', "--." }, { 'H', "...." }, { 'I', ".." }, { 'J', ".---" },
		{ 'K', "-.-" }, { 'L', ".-.." }, { 'M', "--" }, { 'N', "-." }, { 'O', "---" },
		{ 'P', ".--." }, { 'Q', "--.-" }, { 'R', ".-." }, { 'S', "..." }, { 'T', "-" },
		{ 'U', "..-" }, { 'V', "...-" }, { 'W', ".--" }, { 'X', "-..-" }, { 'Y', "-.--" },
		{ 'Z', "--.." },
		{ '0', "-----" }, { '1', ".----" }, { '2', "..---" }, { '3', "...--" }, { '4', "....-" },
		{ '5', "....." }, { '6', "-...." }, { '7', "--..." }, { '8', "---.." }, { '9', "----." },
	};

	/// <summary>
	/// True when the morse input spells word. Input without letter gaps matches the letters'
	/// codes run together; characters with no code in word make it match nothing.
	/// </summary>
	public static bool IsAMatch(string morse, string word)
	{
		if (string.IsNullOrEmpty(morse) || string.IsNullOrEmpty(word))
		{
			return false;
		}

		var letters = new List<string>();
		foreach (char c in word.ToUpperInvariant())
		{
			string code;
			if (!codes.TryGetValue(c, out code))
			{
				return false;
			}
			letters.Add(code);
		}

		string input = Normalize(morse);
		return input == string.Join(" ", letters) || input == string.Concat(letters);
	}

	/// <summary>
	/// Dots and dashes in their plain forms, one space between letters.
	/// </summary>
	private static string Normalize(string morse)
	{
		var result = new StringBuilder(morse.Length);
		bool gap = false;
		foreach (char c in morse)
		{
			char symbol;
			switch (c)
			{
			case '.':
			case '·':
			case '•':
				symbol = '.';
				break;
			case '-':
			case '_':
			case '–':
			case '—':
				symbol = '-';
				break;
			default:
				gap = true;
				continue;
			}
			if (gap && result.Length > 0)
			{
				result.Append(' ');
			}
			gap = false;
			result.Append(symbol);
		}
		return result.ToString();
	}
}
