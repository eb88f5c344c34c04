/// <summary>
/// Shared state of the paged scroll views: the page shown and the clip position before the last
/// page step.
/// </summary>
public static class Pagination
{
	public static int counter;

	public static float lastPositionValue;
}
