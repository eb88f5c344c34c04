using UnityEngine.SceneManagement;

/// <summary>
/// Names of the game's scenes, as they appear in the build settings.
/// </summary>
public static class Scenes
{
	public const string installAssets = "InstallAssets";
	public const string menuScene = "MenuScene";
	public const string gameScene = "GameScene";
	public const string trackEditor = "TrackEditor";
	public const string trackPreview = "TrackPreview";
	public const string bailoutScene = "BailoutScene";

	public static bool IsCurrentScene(string sceneName)
	{
		return SceneManager.GetActiveScene().name == sceneName;
	}
}
