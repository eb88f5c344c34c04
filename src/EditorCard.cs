/*
 * Menu card for the track editor: clicking play notifies the item, then loads the editor scene.
 */
using UnityEngine;

public class EditorCard : MainMenuCard
{
	public EditorItem editorItem;

	public void OnClickPlay()
	{
		editorItem.OnPlay();
		SceneLoader.Load(Scenes.trackEditor);
	}

	public override void Setup(MainMenuItem item)
	{
		base.Setup(item);
		editorItem = (item as EditorItem);
	}
}
