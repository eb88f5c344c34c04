/// <summary>
/// Length of one premium bonus-track week.
/// </summary>
public static class WEEK
{
	public const int DURATION_DAYS = 7;
}
