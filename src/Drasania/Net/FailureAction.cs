namespace Drasania.Net
{
	/// <summary>
	/// What FailureSolver advises after a failed request.
	/// </summary>
	public enum FailureAction
	{
		Retry,
		LoginAgain,
	}
}
