/*
 * Keeps menus in a stack under this transform and moves between them with push and pop
 * transitions. A push or pop plays MenuAnimation on the outgoing and incoming menus, plus the
 * background objects when the stack becomes non-empty or empty. Each menu's follow-up (deactivate,
 * reactivate or destroy) runs when its own animation ends. The transition callback is attached to
 * whichever of the two animations is longer, or runs at once when nothing animates. The menu
 * camera turns on with the first push and off after the last pop finishes; lastMenuToPop links the
 * pop to that check. Stash state is held in MenuStackStash under stashId.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Debug = UnityEngine.Debug;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// A stack of menus. Push and pop to transition between each screen
/// </summary>
public class MenuStack : MonoBehaviour
{
    /// <summary>
    /// Turned on whenever menus are pushed; turned off only when the stack is empty and the final
    /// pop has finished.
    /// </summary>
    public UICamera menuCamera;

    /// <summary>
    /// Animated only when the stack goes from empty to non-empty or back to empty.
    /// </summary>
    [SerializeField]
    private GameObject[] backgrounds;

    private Stack<Menu> menuStack = new Stack<Menu>();

    [NonSerialized] public string stashId;

    /// <summary>
    /// The menu whose pop emptied the stack; its finished transition is what may switch the camera
    /// off and fire onBecomeEmptyDelegate.
    /// </summary>
    private Menu lastMenuToPop;

    public bool sendEventsToTopBar;

    public delegate void OnBecomeEmptyDelegate();
    /// <summary>
    /// Called at most once per assignment: cleared right after it runs.
    /// </summary>
    public OnBecomeEmptyDelegate onBecomeEmptyDelegate;

    public delegate void OnFinishedTransitionDelegate();
    public OnFinishedTransitionDelegate onFinishedTransition;

    /// <summary>
    /// Initial setup on this monobehaviour.
    /// </summary>
    private void Awake()
    {
        menuCamera.gameObject.SetActive(false);
    }

    /// <summary>
    /// Count of menus in the stack.
    /// </summary>
    public int Count {
        get { return menuStack.Count; }
    }

    /// <summary>
    /// Returns the menu on top of the stack without popping it off.
    /// Can return null.
    /// </summary>
    public Menu Peek()
    {
        if (IsEmpty())
        {
            return null;
        }

        return menuStack.Peek();
    }


    /// <summary>
    /// Menus are pushed in argument order, so the last one ends on top. Only that one is activated
    /// and entered; the others stay inactive.
    /// </summary>
    public void PushNoAnimation(params Menu[] menus)
    {
        menuCamera.gameObject.SetActive(true);

        if (menuStack.Count > 0) {
            Menu lastMenu = menuStack.Peek();
            lastMenu.OnExit();
        }

        foreach (Menu menu in menus) {
            // Deactivated before parenting, so only the final top menu becomes visible.
            menu.gameObject.SetActive(false);
            GameObjectTools.AddChild(transform, menu.transform);
            menuStack.Push(menu);
        }

        Menu nextMenu = menuStack.Peek();
        nextMenu.gameObject.SetActive(true);
        EnterMenu(nextMenu);
    }


    /// <summary>
    /// Pushes the specified menus on top of this menuStack and plays eventual animations.
    /// </summary>
    public void Push(Action<Menu> onPushFinished, params Menu[] menus)
    {
        menuCamera.gameObject.SetActive(true);

        // The outgoing menu's nextMenuAnimationDelay holds back the incoming menu's animation.
        float prevMenuAnimationDelay = 0f;
        ActiveAnimation exitMenuAnimation = null;
        float MenuAnimOutTime = 0f;

        if (menuStack.Count > 0) {
            Menu lastMenu = menuStack.Peek();
            lastMenu.OnExit();

            exitMenuAnimation = PlayAnimations(lastMenu, MenuAnimation.Direction.PushOut, 0f, out MenuAnimOutTime);

            prevMenuAnimationDelay = lastMenu.nextMenuAnimationDelay;
        }

        // Read before the new menus are pushed, to detect a push onto an empty stack.
        bool backgroundJustActivated = menuStack.Count == 0;

        foreach (Menu menu in menus) {
            menu.gameObject.SetActive(false);
            GameObjectTools.AddChild(transform, menu.transform);
            menuStack.Push(menu);
        }

        Menu nextMenu = menuStack.Peek();
        nextMenu.gameObject.SetActive(true);
        EnterMenu(nextMenu);

        float inAnimTime = 0f;
        ActiveAnimation pushInAnimation = null;
        if (backgroundJustActivated) {
            var toAnimate = new List<GameObject>(backgrounds);
            toAnimate.Add(menuStack.Peek().gameObject);

            // On a first push, the backgrounds and the new top menu all play PushIn with the same
            // delay.
            pushInAnimation = PlayAnimations(menuStack.Peek(), toAnimate.ToArray(), MenuAnimation.Direction.PushIn, prevMenuAnimationDelay, out inAnimTime);
        }
        else {
            pushInAnimation = PlayAnimations(menuStack.Peek(), MenuAnimation.Direction.PushIn, prevMenuAnimationDelay, out inAnimTime);
        }

        // Ties go to the exit animation. For example, in 0.5 s against out 0.8 s picks the exit
        // animation, and the callbacks wait for it.
        ActiveAnimation longestAnim = (inAnimTime > MenuAnimOutTime) ? pushInAnimation : exitMenuAnimation;

        // Clearing this stops a pop still finishing from turning the camera off after this push.
        lastMenuToPop = null;
        if (longestAnim == null) {
            OnFinishedTransition(menuStack.Peek());

            if (onPushFinished != null) {
                onPushFinished(menuStack.Peek());
            }
        }
        else {
            longestAnim.onFinished.Add(new EventDelegate(delegate()
            {
                // Peek runs when the animation ends, so this reports whatever menu is on top at
                // that time.
                OnFinishedTransition(menuStack.Peek());

                if (onPushFinished != null) {
                    onPushFinished(menuStack.Peek());
                }
            }));
        }
    }

    public void ShowBackground(bool show) {
        float outTime = 0f;

        GameObject[] toAnimate = new List<GameObject>(backgrounds).ToArray();
        MenuAnimation.Direction animationDirection = show ? MenuAnimation.Direction.PushIn : MenuAnimation.Direction.PopOut;

        // Shows or hides only the backgrounds; no stack state or callbacks are involved.
        MenuAnimation.PlayAnimations(toAnimate, animationDirection, 0f, out outTime);
    }

    public void ShowMenu(bool show) {
        float outTime = 0f;
        MenuAnimation.Direction animationDirection = show ? MenuAnimation.Direction.PushIn : MenuAnimation.Direction.PopOut;

        // Needs a non-empty stack, since Stack.Peek throws on an empty one.
        MenuAnimation.PlayAnimations(menuStack.Peek().gameObject, animationDirection, 0f, out outTime);
    }

    /// <summary>
    /// Will remove the menu on top of this stack and play any animation if found.
    /// </summary>
    public void Pop(Action<Menu> onPopFinished)
    {
        Pop(onPopFinished, 1);
    }


    /// <summary>
    /// Only the top menu gets OnExit, onPop and a PopOut animation. Any further menus removed here
    /// go straight to their PopOut follow-up with no animation.
    /// </summary>
    private void Pop(Action<Menu> onPopFinished, int iterations) {
        if (menuStack.Count <= 0) {
            Debug.LogError( "Tried to pop an empty menuStack. This is just to avoid crashing but the real problem is somewhere else. If this happens, something is seriously wrong!!!!!!11" );

            return;
        }

        Menu popped = menuStack.Peek();
        popped.OnExit();

        if (popped.onPop != null) {
            popped.onPop();
        }

        for (int i = 0; i < iterations; ++i) {
            Menu poppedMenu = menuStack.Pop();
            if (i > 0) {
                OnFinishedMenuAnimation(poppedMenu, MenuAnimation.Direction.PopOut);
            }
        }

        float popAnimTime = 0f;
        ActiveAnimation pushOutAnimation = null;
        // Popping the last menu also animates the backgrounds out.
        if (menuStack.Count == 0) {
            var toAnimate = new List<GameObject>(backgrounds);
            toAnimate.Add(popped.gameObject);

            pushOutAnimation = PlayAnimations(popped, toAnimate.ToArray(), MenuAnimation.Direction.PopOut, 0f, out popAnimTime);
        }
        else {
            pushOutAnimation = PlayAnimations(popped, MenuAnimation.Direction.PopOut, 0f, out popAnimTime);
        }


        // Starts at -1, so with no previous menu the comparison below picks the pop-out animation
        // even when that takes 0 s.
        float returnAnimTime = -1f;
        ActiveAnimation popInAnimation = null;
        if (menuStack.Count > 0) {
            // The popped menu sets how long the revealed menu waits before its PopIn plays.
            float prevMenuAnimationDelay = popped.prevMenuAnimationDelay;

            Menu prev = menuStack.Peek();
            // Reactivated and reparented because its PushOut follow-up may have deactivated it.
            prev.gameObject.SetActive(true);
            GameObjectTools.AddChild(transform, prev.transform);

            EnterMenu(prev);




            popInAnimation = PlayAnimations(prev, MenuAnimation.Direction.PopIn, prevMenuAnimationDelay, out returnAnimTime);
        }

        // Ties go to the pop-out animation.
        ActiveAnimation longestAnim = returnAnimTime > popAnimTime ? popInAnimation : pushOutAnimation;


        if (IsEmpty()) {
            // Marks the menu whose finished transition is allowed to turn off the camera.
            lastMenuToPop = popped;
        }

        if (longestAnim == null) {
            OnFinishedTransition(popped);

            if (onPopFinished != null) {
                onPopFinished(popped);
            }
        }
        else {
            longestAnim.onFinished.Add(new EventDelegate(delegate ()
            {
                OnFinishedTransition(popped);

                if (onPopFinished != null) {
                    onPopFinished(popped);
                }
            }));
        }
    }


    /// <summary>
    /// Returns false with nothing popped when no menu of the type is in the stack. Otherwise it
    /// drops the menus above the target silently (no OnExit, animation or destroy) and keeps the
    /// top menu aside. It then puts the top back and pops it with a full transition. For example,
    /// [Home, A, B] with B on top and target Home: B and A are removed (menusPopped 2), B is pushed
    /// back, and Pop reveals Home.
    /// </summary>
    public bool PopUntil<UntilThisMenu>(out int menusPopped, Action<Menu> onFinished = null) where UntilThisMenu:Menu {
        menusPopped = 0;

        bool hasMenu = menuStack.Any(m => m is UntilThisMenu);
        if (!hasMenu) {
            return false;
        }

        Menu topMenu = null;
        if (menuStack.Count > 1 && !(menuStack.Peek() is UntilThisMenu)) {
            topMenu = menuStack.Pop();
            ++menusPopped;
        }

        while (menuStack.Count > 0 && !(menuStack.Peek() is UntilThisMenu)) {
            menuStack.Pop();
            ++menusPopped;
        }

        if (topMenu != null) {
            menuStack.Push(topMenu);
            Pop(onFinished);
        }
        else if (onFinished != null) {
            // When the target is already on top, nothing is popped and the callback gets it
            // immediately.
            onFinished(menuStack.Peek());
        }

        return true;
    }

    /// <summary>
    /// Determines whether this instance is empty.
    /// </summary>
    public bool IsEmpty()
    {
        return menuStack.Count == 0;
    }


    /// <summary>
    /// Keeps only the top menu. Removed menus are destroyed only when destroyOnPopOut is set; the
    /// others stay in the hierarchy but leave the stack.
    /// </summary>
    public void Collapse() {
        if (menuStack.Count > 0) {
            Menu current = menuStack.Pop();

            while (menuStack.Count > 0) {
                Menu m = menuStack.Pop();
                if (m.destroyOnPopOut) {
                    DestroyImmediate(m.gameObject);
                }
            }

            menuStack.Push(current);
        }
    }

    /// <summary>
    /// Will insert the specified menu at the specified index in the stack.
    /// </summary>
    public void Insert(Menu menu, int stackPosition) {
        // The position counts from the bottom. With three menus and position 1, the top two are
        // popped, the menu is pushed, and the two go back on top of it. Any position at or above
        // Count pushes the menu on top; the menu isn't reparented or activated.
        if (stackPosition < menuStack.Count) {
            Menu src = menuStack.Pop();
            Insert(menu, stackPosition);
            menuStack.Push(src);
        }
        else {
            menuStack.Push(menu);
        }
    }

    public void Remove<T>() where T : Menu {
        Stack<Menu> tmp = new Stack<Menu>();

        // Pops from the top until the first T is found and destroyed; OnExit runs only if that
        // menu was on top.
        for (int i = menuStack.Count, currentIdx = 0; currentIdx < i; ++currentIdx) {
            Menu m = menuStack.Pop();

            if (m is T) {
                if (currentIdx == 0) {
                    m.OnExit();
                }

                Object.Destroy(m.gameObject);
                break;
            }

            tmp.Push(m);
        }

        int numToPop = 0;
        // Pushing back from tmp restores the original order of the menus that were kept.
        while (tmp.Count != 0) {
            menuStack.Push(tmp.Pop());
            ++numToPop;
        }
    }

    private ActiveAnimation PlayAnimations(Menu menu, MenuAnimation.Direction dir, float delay, out float longestAnimLength)
    {
        return PlayAnimations(menu, new[] { menu.gameObject }, dir, delay, out longestAnimLength);
    }

    private ActiveAnimation PlayAnimations(Menu menu, GameObject[] objectsToAnimate, MenuAnimation.Direction dir, float delay, out float longestAnimLength)
    {
        longestAnimLength = 0f;
        ActiveAnimation longestAnim = null;

        //check if menu needs to animate any children of it
        if (menu.enableMenuAnimations) {
            // Menus with animations turned off skip straight to their finish follow-up below.
            longestAnim = MenuAnimation.PlayAnimations(objectsToAnimate, dir, delay, out longestAnimLength);
        }

        if (longestAnim == null) {
            OnFinishedMenuAnimation(menu, dir);
        }
        else {
            longestAnim.onFinished.Add(new EventDelegate(delegate ()
            {
                OnFinishedMenuAnimation(menu, dir);
            }));
        }

        return longestAnim;
    }

    /// <summary>
    /// OnFinishedAnimation is only called when the actual rootnode animation is finishing.
    /// A menu can also have separate animations that will never trigger this method as these isn't rootnode animations!
    /// </summary>
    private void OnFinishedMenuAnimation(Menu menu, MenuAnimation.Direction dir)
    {
        // PushIn has no follow-up.
        switch (dir)
        {
            case MenuAnimation.Direction.PushOut:
                if (menu.deactivateOnPushOut)
                {
                    menu.gameObject.SetActive(false);
                }
                break;
            case MenuAnimation.Direction.PopIn:
                menu.gameObject.SetActive(true);
                break;
            case MenuAnimation.Direction.PopOut:
                if (menu.destroyOnPopOut)
                {
					// Unity's Destroy removes the object at the end of the frame, not at once.
					Destroy(menu.gameObject);
                }
                break;
        }
    }

    private void OnFinishedTransition(Menu menu)
    {
        // The handler is optional and is only invoked when assigned.
        if (onFinishedTransition != null) {
            onFinishedTransition();
        }

        // A push since the final pop clears lastMenuToPop, so the camera stays on.
        if (menu == lastMenuToPop) {
            lastMenuToPop = null;

            if (IsEmpty()) {
                menuCamera.gameObject.SetActive(false);

                if (onBecomeEmptyDelegate != null) {
                    onBecomeEmptyDelegate();
                    // Cleared after the call so a later empty stack doesn't fire it again unless
                    // it is reassigned.
                    onBecomeEmptyDelegate = null;
                }
            }
        }
    }

    public void Stash() {
        // Saves the current stack under stashId; PopStash and ClearStash use the same key.
        MenuStackStash stash = MenuStackStash.GetStash(stashId);
        stash.Stash(menuStack);
    }

    public Menu[] PopStash() {
        MenuStackStash stash = MenuStackStash.GetStash(stashId);
        return stash.Pop();
    }

    public void ClearStash() {
        MenuStackStash.RemoveStash(stashId);
    }

    /// <summary>
    /// Enters and pushes an existing menu with no animation, reparenting or OnExit of a previous
    /// top.
    /// </summary>
    public void StartWithExistingMenu(Menu menu)
    {
        menuCamera.gameObject.SetActive(true);
        EnterMenu(menu);
        menuStack.Push(menu);
    }

    private void EnterMenu(Menu menu)
    {
        // The top bar is told both before and after the menu's OnEnter, and only when sending to
        // it is turned on and a top bar exists.
        if (sendEventsToTopBar && TopBar.hasInstance)
        {
            TopBar.instance.OnBeforeEnterMenu(menu);
        }
        menu.OnEnter();
        if (sendEventsToTopBar && TopBar.hasInstance)
        {
            TopBar.instance.OnAfterEnterMenu(menu);
        }
    }
}
