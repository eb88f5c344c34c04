/// <summary>
/// Kind of a recorded replay event. Stored as a ushort in replay files, so the values must not
/// change.
/// </summary>
public enum ReplayEventType : ushort
{
	None = 0,
	CrashBegin = 1,
	CrashKeyFrame = 2,
	CrashEnd = 3,
	TrickBegin = 4,
	TrickEnd = 5,
	Powerslide = 6,
	Stand = 7,
	UseRocket = 8,
	PlaySound = 9,
}
