/// <summary>
/// Virtual-currency prices from the A/B test resources.
/// </summary>
public static partial class GameABTests
{
	/// <summary>
	/// Prices live in the "virtual_currency" resource as "NAME_cash" and "NAME_gold" attributes;
	/// a price with only one of them costs nothing in the other currency.
	/// </summary>
	private const string virtualCurrencyResource = "virtual_currency";

	public static bool TryGetVirtualCurrencyResource(string attributeName, out Money value)
	{
		int cash = GetResource(virtualCurrencyResource, attributeName + "_cash", -1);
		int gold = GetResource(virtualCurrencyResource, attributeName + "_gold", -1);
		if (cash < 0 && gold < 0)
		{
			value = default(Money);
			return false;
		}
		value = new Money(cash < 0 ? 0 : cash, gold < 0 ? 0 : gold);
		return true;
	}
}
