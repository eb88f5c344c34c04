using System;

/// <summary>
/// Thrown when the replay file of the player's run cannot be opened or written.
/// </summary>
public class ReplayRecorderException : Exception
{
	public ReplayRecorderException(string message) : base(message)
	{
	}

	public ReplayRecorderException(string message, Exception innerException) : base(message, innerException)
	{
	}
}
