using System.Globalization;

public static class StringExtensions
{
	/// <summary>
	/// string.IsNullOrEmpty as an extension, so it reads well on a possibly null string.
	/// </summary>
	public static bool IsNullOrEmpty(this string value)
	{
		return string.IsNullOrEmpty(value);
	}

	/// <summary>
	/// The whole number written in the string; 0 when it holds none.
	/// </summary>
	public static int ToInt(this string value)
	{
		int result;
		int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
		return result;
	}
}
