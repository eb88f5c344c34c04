using System.Collections.Generic;

/// <summary>
/// Remembers the push notification that opened the game, so it can be acted on once startup is
/// done (InstallAssets shows a PvP one then).
/// </summary>
public class PushNotificationListener
{
	public class Notification
	{
		public string id;
		public string type;
		public string text;
		public Dictionary<string, string> payload = new Dictionary<string, string>();

		public bool isPvp
		{
			get { return type == pvpType; }
		}
	}

	private const string pvpType = "pvp";

	public Notification nextNotification;

	public bool isNextNotificationPvp
	{
		get { return nextNotification != null && nextNotification.isPvp; }
	}

	public void ShowNotification(Notification notification)
	{
		if (notification == null)
		{
			return;
		}
		if (notification == nextNotification)
		{
			nextNotification = null;
		}
		if (!string.IsNullOrEmpty(notification.text))
		{
			Alert.Show(notification.text, Alert.Type.Ok);
		}
	}
}
