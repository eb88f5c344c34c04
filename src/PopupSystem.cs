/*
 * Wraps a required MenuStack as the game's popup layer. Popups are built from prefabs by name,
 * then pushed or popped with a transition. While a transition runs, input on the popup camera is
 * switched off. Push and Pop set m_isTransitioning and disable input, and OnFinishedTransition,
 * hooked to the stack in Init, turns both back. The popup camera takes input only when
 * isInputEnabled is true, the global MasterInput block flag is off and no ActivityPopup is active.
 * On each push, and when the stack becomes empty, the menu system and top bar are told to recheck
 * their own input.
 */
using System;
using UnityEngine;

[RequireComponent(typeof(MenuStack))]
public class PopupSystem : MonoSingleton<PopupSystem> {
    private bool m_isInputEnabled = true;

    public GameObject     activityCamera;
    [SerializeField]
    private GameObject    background;

    [NonSerialized]
    public ActivityPopup activityPopup;
    
    private UICamera      popupCamera;
    
    private bool m_isTransitioning = false;

    public MenuStack menuStack { get; protected set; }
    
    public bool isInputEnabled {
        get {
            return m_isInputEnabled;
        }
        set {
            // Setting the property refreshes the camera at once, so Init must have assigned
            // popupCamera before any write.
            m_isInputEnabled = value;
            UpdateInputEnabledState();
        }
    }
    
    protected override void Init() {
        menuStack = GetComponent<MenuStack>();
        menuStack.stashId = "popup";
        // Without this handler, input would stay disabled after the first transition, since only
        // OnFinishedTransition turns it back on.
        menuStack.onFinishedTransition += OnFinishedTransition;
        
        popupCamera = menuStack.menuCamera;
        background.SetActive(true);
        
        activityPopup = ActivityPopup.Create(activityCamera);
        activityPopup.gameObject.SetActive(false);
        
        // Runs after popupCamera is assigned, which UpdateInputEnabledState needs.
        UpdateInputEnabledState();
    }

    public T CreatePopup<T>() where T : Popup {
        // The prefab name defaults to the type's name, so the prefab must be named after the
        // class.
        return CreatePopup<T>(typeof(T).Name);
    }

    public T CreatePopup<T>(string name) where T : Popup {
        var prefab = GameResources.LoadPrefab(name);
        var go = Instantiate(prefab) as GameObject;
        // Renaming to the prefab's name drops the "(Clone)" suffix that Instantiate adds.
        go.name = prefab.name;
        // Null if the prefab carries no component of type T.
        var popup = go.GetComponent<T>();
        return popup;
    }

    public void Push(string name) {
        var popup = CreatePopup<Popup>(name);
        Push(popup);
    }

    public void Push(params Popup[] popups) {
        Push(null, popups);
    }

    public void Push(Action<Popup> onPushFinished, params Popup[] popups) {
        isInputEnabled = false;

        // The empty-stack callback is only installed when a popup goes onto an empty stack.
        if (menuStack.IsEmpty())
            menuStack.onBecomeEmptyDelegate = AllPopupsDisappeared;

        m_isTransitioning = true;
        
        menuStack.Push(
            m => {
                if (onPushFinished != null) onPushFinished((Popup) m);
            },
            popups
        );
        
        MonoSingleton<GameSoundManager>.instance.PlayMenuCardSwoosh();
        
        MonoSingleton<MenuSystem>.instance.UpdateInputEnabledState();
        
        if (TopBar.hasInstance)
            TopBar.instance.UpdateInputEnabledState();
    }

    public void Pop(Action<Popup> onPopFinished = null) {
        isInputEnabled = false;
        
        m_isTransitioning = true;

        // MenuStack reports a Menu, so the result is cast back to Popup for the caller.
        Action<Menu> onPopFinishedWrapper = m => {
                if (onPopFinished != null)
                    onPopFinished((Popup) m);
            };

        menuStack.Pop(onPopFinishedWrapper);

        MonoSingleton<GameSoundManager>.instance.PlayPopupDisappearSwoosh();
    }
    
    public Popup Peek() {
        var menu = menuStack.Peek();
        return menu as Popup;
    }

    public void ClearStash() {
        menuStack.ClearStash();
    }

    public void Insert(Popup popup, int stackPosition) {
        menuStack.Insert(popup, stackPosition);
    }

    public bool IsEmpty() {
        // Empty only when nothing is stacked and no activity popup is showing.
        var value = menuStack.IsEmpty() && !ActivityPopup.IsActive();

        return value;
    }

    public bool IsActive() {
        // Active when the stack camera's object is on or an activity popup is showing.
        return menuStack.menuCamera.gameObject.activeSelf || ActivityPopup.IsActive();
    }

    public void UpdateInputEnabledState() {
        var inputEnabled = isInputEnabled && !MasterInput.popupBlocksAllInput &&
                           !ActivityPopup.IsActive();

        popupCamera.enabled = inputEnabled;
    }
    private void OnFinishedTransition() {
        isInputEnabled = true;
        m_isTransitioning = false;
    }

    private void AllPopupsDisappeared() {
        MonoSingleton<MenuSystem>.instance.UpdateInputEnabledState();
        
        if (TopBar.hasInstance)
            TopBar.instance.UpdateInputEnabledState();
    }

    public bool IsTransitioning() {
        return m_isTransitioning;
    }
    

    public void Stash() {
        menuStack.Stash();
    }

    public void StashPop(Action<Popup> onPopFinished = null) {
        var menus = menuStack.PopStash();
        // PopStash returns null when nothing was stashed. Otherwise every stashed menu is cast
        // back to Popup (a non-Popup throws) and all are pushed in one call.
        if (menus != null) {
            var popups = new Popup[menus.Length];
            for (var i = 0; i < popups.Length; i++) {
                popups[i] = (Popup) menus[i];
            }
            Push(onPopFinished, popups);
        }
    }
}
