/// <summary>
/// The two virtual currencies the wallet keeps: gold (bought with real money) and cash (earned
/// in races).
/// </summary>
public enum Currency
{
	Gold,
	Cash
}
