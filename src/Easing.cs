/// <summary>
/// Easing curves that map progress t, normally 0 to 1, to an eased value; each one maps 0 to 0 and
/// 1 to 1.
/// </summary>
public static class Easing
{
	public static float Linear(float t)
	{
		return t;
	}

	public static float QuadIn(float t)
	{
		return t * t;
	}

	public static float QuadOut(float t)
	{
		return -t * (t - 2f);
	}

	public static float CubicIn(float t)
	{
		return t * t * t;
	}

	public static float CubicOut(float t)
	{
		t--;
		return t * t * t + 1f;
	}

	public static float SmoothStep(float t)
	{
		return t * t * (3f - 2f * t);
	}

	public static float BackOut(float t)
	{
		float strength = 1.70158f;
		return BackOut(strength, t);
	}

	public static float BackOut(float strength, float t)
	{
		t -= 1f;
		// Overshoots 1 before settling: the default strength at t=0.6 gives about 1.099.
		return t * t * ((strength + 1f) * t + strength) + 1f;
	}
}
