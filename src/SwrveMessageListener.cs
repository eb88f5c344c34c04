using SwrveUnity.Messaging;

public class SwrveMessageListener : ISwrveMessageListener
{
	public SwrveMessageListener()
	{
	}
	
    /// <summary>
    /// Notification that a message is about to be displayed.
    /// </summary>
    /// <param name="format">The in-app message format</param>
	public void OnShow(SwrveMessageFormat format)
	{
		// Hides the message's own dimmed background.
		format.Message.BackgroundAlpha = 0f;

		MasterInput.EnablePopupBlocksAllInput();

		// Ads stay off until dismiss or a button action turns them back on.
		MonoSingleton<AdManager> .instance.mayShowAds = false;
	}

    /// <summary>
    /// Notification that a message is about to start the display transition.
    /// </summary>
	public void OnShowing(SwrveMessageFormat format)
	{
	}

    /// <summary>
    /// Notification that a message has finished the dismiss transition and will be destroyed.
    /// </summary>
    /// <param name="format">The in-app message format</param>
	public void OnDismiss(SwrveMessageFormat format)
	{
		MonoSingleton<AdManager> .instance.mayShowAds = true;

        // Done a frame later so the tap that closed the message is not also handled by the game.
        MasterInput.DisablePopupBlocksAllInputNextFrame();
    }
}
