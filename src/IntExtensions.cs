public static class IntExtensions
{
	/// <summary>
	/// True when min &lt;= value &lt;= max.
	/// </summary>
	public static bool IsWithin(this int value, int min, int max)
	{
		return value >= min && value <= max;
	}
}
