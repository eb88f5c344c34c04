/*
 * A fixed main-menu entry with id "editor" and a translated title. It always reports that it must
 * never be removed, and it builds its card from the EditorCard prefab.
 */
using System;
using UnityEngine;

public class EditorItem : MainMenuItem
{
	public override bool shouldNeverBeRemoved
	{
		get
		{
			return true;
		}
	}

	public EditorItem() : base("editor")
	{
		title = Language.GetTranslatedText("MENU_MAIN_EDITORCARD_TITLE");
	}

	public override MainMenuCard InstantiateCard()
	{
		EditorCard original = Resources.Load<EditorCard>("MainMenuCards/EditorCard");
		EditorCard editorCard = UnityEngine.Object.Instantiate<EditorCard>(original);
		editorCard.Setup(this);
		return editorCard;
	}
}
