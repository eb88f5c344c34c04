/// <summary>
/// Yielded from a coroutine run through RadicalRoutine: the routine waits until finished is true,
/// and stops altogether when cancel is set. Subclasses (WaitCondition.cs) compute finished.
/// </summary>
public class CoroutineReturn
{
	private bool m_finished;

	public virtual bool finished
	{
		get { return m_finished; }
		set { m_finished = value; }
	}

	public bool cancel { get; set; }
}
