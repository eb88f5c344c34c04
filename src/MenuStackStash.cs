using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Holds a stashed menu in one of two forms: the live GameObject when saveGameObjectInStash is set,
/// or the menu name plus the values of its [RestoreFromStash] fields. ToMenu rebuilds from
/// whichever form was kept.
/// </summary>
public class StashedMenu {
	public string menuName;
	public Menu menu;
	public Dictionary<string, object> fields;

	/// <summary>
	/// Stashes a menu, disables it, removes it from its parent.
	/// </summary>
	/// <param name="menu">Menu.</param>
	public StashedMenu(Menu menu) {
		menuName = menu.name;
		if (menu.saveGameObjectInStash) {
			this.menu = menu;
			this.menu.gameObject.SetActive(false);
			// DontDestroyOnLoad only applies to root objects, so the menu is detached first.
			// Otherwise it would be unloaded along with its old parent on a scene change.
			this.menu.gameObject.transform.SetParent(null, false);
			GameObject.DontDestroyOnLoad(this.menu.gameObject);
		} else {
			var type = menu.GetType();

			var dict = new Dictionary<string, object>();
			foreach (var fieldInfo in type.GetFields(
						 System.Reflection.BindingFlags.Public |
						 System.Reflection.BindingFlags.NonPublic |
						 System.Reflection.BindingFlags.Instance)) {
				if (!Attribute.IsDefined(fieldInfo, typeof(RestoreFromStash))) {
					continue;
				}
				object obj = fieldInfo.GetValue(menu);
				// Null values are not stored, so on restore those fields keep whatever the freshly
				// created prefab sets.
				if (obj != null) {
					dict.Add(fieldInfo.Name, fieldInfo.GetValue(menu));
				}
			}
			fields = dict;
		}
	}

	/// <summary>
	/// Stashed this instance.
	/// </summary>
	/// <returns>The stashed.</returns>
	public Menu ToMenu() {
		string menuName = this.menuName;
		var menu = this.menu;
		if (menu == null) {
			// Rebuilds from the prefab whose name matches the stashed menu's name. Fields are
			// matched by name, and stored names the new instance lacks are ignored.
			menu = MenuSystem.instance.CreateMenu<Menu>(menuName);

			var type = menu.GetType();
			foreach (var fieldInfo in type.GetFields(
						 System.Reflection.BindingFlags.Public |
						 System.Reflection.BindingFlags.NonPublic |
						 System.Reflection.BindingFlags.Instance)) {
				if (!fields.ContainsKey(fieldInfo.Name)) {
					continue;
				}
				object val = fields[fieldInfo.Name];
				if (val != null) {
					fieldInfo.SetValue(menu, val);
				}
			}
		}


		// Runs on both paths, whether the live object was kept or the fields were copied.
		menu.StashRestore();
		return menu;
	}

	/// <summary>
	/// Returns a <see cref="System.String"/> that represents the current <see cref="StashedMenu"/>.
	/// </summary>
	/// <returns>A <see cref="System.String"/> that represents the current <see cref="StashedMenu"/>.</returns>
	public override string ToString() {
		return menuName;
	}
}

/// <summary>
/// Its rare, I know. But really this is just to mark fields with this attribute
/// as things we want to <em>Restore</em> or <em>Save</em> when the menu is stashed.
/// 
/// <seealso cref="StashedMenu"/> for more.
/// </summary>
public sealed class RestoreFromStash : Attribute {}

public class MenuStackStash {
	static readonly Dictionary<string, MenuStackStash> stashes = new Dictionary<string, MenuStackStash>();

	public MenuStackStash() {
		storedMenus = new List<StashedMenu>();
	}

	public List<StashedMenu> storedMenus { get; private set; }

	/// <summary>
	/// Retrieves a stash. (Like a SlideMenu stash or a Menu stack stash
	/// </summary>
	/// <returns>The stash.</returns>
	/// <param name="id">Identifier for the stash.</param>
	public static MenuStackStash GetStash(string id) {
		if (stashes.ContainsKey(id)) {
			return stashes[id];
		}
		// Unknown ids register a new empty stash, so GetStash never returns null.
		return stashes[id] = new MenuStackStash();
	}

	public void Stash(Stack<Menu> stack) {
		// Replaces any previous contents rather than appending to them.
		storedMenus = new List<StashedMenu>();
		// A Stack enumerates top first, so Reverse stores the menus bottom first. Bottom A, then
		// B, then top C gives [A, B, C], which is push order for Pop. Menus with isStashed false
		// are dropped.
		foreach (var menu in stack.Reverse()) {
			if (!menu.isStashed) {
				continue;
			}
			menu.StashSave();
			storedMenus.Add(new StashedMenu(menu));
		}
	}

	/// <summary>
	/// Returns null, not an empty array, when nothing is stored. The list is cleared after a
	/// restore, so a second Pop returns null.
	/// </summary>
	public Menu[] Pop() {
		if (storedMenus.Count == 0) {
			Debug.LogWarning("No menu stash to restore!");
			return null;
		}
		Debug.Log("Restore menus: " + ArrayUtil.ToString(storedMenus, null));
		var menus = new Menu[storedMenus.Count];
		for (int i = 0; i < storedMenus.Count; i++) {
			var menu = storedMenus[i].ToMenu();
			menus[i] = menu;
		}
		storedMenus.Clear();
		return menus;
	}

	/// <summary>
	/// Remove the specified stash or stash id.
	/// </summary>
	/// <param name="stashId">Stash identifier.</param>
	public static bool RemoveStash(string stashId) {
		return stashes.Remove(stashId);
	}
}
