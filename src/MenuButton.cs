/*
 * Turns NGUI input on a menu button into SendMessage calls on a target component, found on this
 * object or the nearest ancestor that has one. Message names are a fixed prefix plus a configured
 * suffix, and most messages carry the button's arguments. Press and drag events are also passed on
 * to scroll views, either assigned or found on ancestors, so a drag that starts on a button still
 * scrolls its list. The isClickHandled flag makes sure one press and release fires DoOnClick at
 * most once, whichever of OnPress, OnDragEnd or OnClick gets there first.
 */
using UnityEngine;
using System;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;

[ExecuteInEditMode]
public class MenuButton : MonoBehaviour
{
	/// <summary>
	/// Suffix of the click message, e.g. "Play" sends "OnClickPlay".
	/// </summary>
	public string functionName;
	public string onHoverFunctionNameSuffix;
	public string onPressFunctionNameSuffix;
	public List<string> arguments = new List<string>();
	public ClickTarget clickTarget;
	public ClickSound clickSound;
	/// <summary>
	/// Scrollable buttons don't click on release or drag end; they click only through OnClick.
	/// </summary>
	public bool isScrollable;
	public RedirectInput redirectInput;
	/// <summary>
	/// Called with this button just before the click message is sent.
	/// </summary>
	public Action<MenuButton> clickListener;

	private Camera camera;
	private Collider collider;

	/// <summary>
	/// Reset on every press and set by whichever handler fires the click first.
	/// </summary>
	private bool isClickHandled;

	void Start() {
		camera = GetComponentBackwards<Camera>( gameObject );
		collider = GetComponent<Collider>();

		if( clickTarget == null ) {
			// Only filled in when none was assigned.
			clickTarget = GetComponentBackwards<ClickTarget>( gameObject );
		}

		if( redirectInput == null ) {
			redirectInput = new RedirectInput();
		}

		// Any non-null entry, assigned before Start, makes the button scrollable.
		if( redirectInput.scrollView != null ) {
			for( int i = 0; i < redirectInput.scrollView.Length; ++i ) {
				if( redirectInput.scrollView[ i ] != null ) {
					isScrollable = true;
				}
			}
		}

		if( redirectInput.infiniteScrollView != null ) {
			for( int i = 0; i < redirectInput.infiniteScrollView.Length; ++i ) {
				if( redirectInput.infiniteScrollView[ i ] != null ) {
					isScrollable = true;
				}
			}
		}
	}

	/// <summary>
	/// Grows the list with copies of arg until the index exists, then sets it. For example, an
	/// empty list with SetArgument(2, "x") becomes ["x","x","x"].
	/// </summary>
	public void SetArgument(int index, string arg) {
		while(arguments.Count < index + 1) {
			arguments.Add(arg);
		}

		arguments[index] = arg;
	}



	/// <summary>
	/// Called from within OnHover
	/// </summary>
	/// <param name="isOver">If set to <c>true</c> is over.</param>
	void OnHover( Boolean isOver )
	{
		if ( clickTarget != null
			&& !String.IsNullOrEmpty( onHoverFunctionNameSuffix ) ) {
			HoverEvent evt = new HoverEvent( isOver, arguments );
			// RequireReceiver makes Unity log an error when no method on the target handles the
			// message.
			clickTarget.SendMessage( "OnHover" + onHoverFunctionNameSuffix, evt, SendMessageOptions.RequireReceiver );
		}
	}

	//called from within OnPress
	void OnPress( Boolean pressed ) {
		if( !enabled ) {
			return;
		}

		if( pressed ) {
			// A new press allows the next release to fire a click again.
			isClickHandled = false;
		}
		else if( UICamera.currentTouch.current == gameObject // OnRelease
			&& !isScrollable && !isClickHandled ) {
			isClickHandled = true;
			DoOnClick();
		}

		//find scrollView (if there is any) that can be redirected
		if( isScrollable ) {
			// Finds an ancestor scroll view the first time one is needed.
			FindScrollView();
		}

		if( redirectInput.scrollView != null ) {
			for( int i = 0; i < redirectInput.scrollView.Length; ++i ) {
				UIScrollView sv = redirectInput.scrollView[ i ];
				if( sv != null && NGUITools.GetActive(sv.gameObject) ) {
					sv.Press( pressed );
				}
			}
		}

		if( redirectInput.infiniteScrollView != null ) {
			for( int i = 0; i < redirectInput.infiniteScrollView.Length; ++i ) {
				InfiniteScroll sv = redirectInput.infiniteScrollView[ i ];
				// An infinite scroll gets events through its inner scroll view, and only while
				// that view's object is active.
				if( sv != null && NGUITools.GetActive( sv.scrollView.gameObject ) ) {
					sv.scrollView.Press( pressed );
				}
			}
		}

		//setup anything that needs a press instead of a click
		if( pressed ) {
			// An OnPress sound plays on press down; OnClick sounds play later in DoOnClick.
			if( clickSound == ClickSound.OnPress ) {
				GameSoundManager.instance.PlayMenuClick();
			}
		}

		if( clickTarget != null
			&& !String.IsNullOrEmpty( onPressFunctionNameSuffix ) ) {
			// Sends the bare bool rather than an event object, so receivers of this message take a
			// bool.
			clickTarget.SendMessage( "OnPress" + onPressFunctionNameSuffix, pressed, SendMessageOptions.RequireReceiver );
		}
	}

	/// <summary>
	/// Called from within OnDrag.
	/// Here we redirect the drag to scrollView if there is any
	/// </summary>
	/// <param name="delta">Delta.</param>
	void OnDrag( Vector2 delta ) {
		if( !enabled ) {
			return;
		}

		//find scrollView (if there is any) that can be redirected
		if( isScrollable ) {
			FindScrollView();
		}

		if( redirectInput.scrollView != null ) {
			for( int i = 0; i < redirectInput.scrollView.Length; ++i ) {
				UIScrollView sv = redirectInput.scrollView[ i ];
				if( sv != null && NGUITools.GetActive( sv.gameObject ) ) {
					sv.Drag();
				}
			}
		}

		if( redirectInput.infiniteScrollView != null ) {
			for( int i = 0; i < redirectInput.infiniteScrollView.Length; ++i ) {
				InfiniteScroll sv = redirectInput.infiniteScrollView[ i ];
				if( sv != null && NGUITools.GetActive( sv.scrollView.gameObject ) ) {
					sv.scrollView.Drag();
				}
			}
		}
	}

	void OnDragEnd() {
		// A drag that ends over the button counts as a click for buttons that aren't scrollable.
		if( UICamera.currentTouch.current == gameObject // OnRelease
			&& !isScrollable && !isClickHandled ) {
			isClickHandled = true;
			DoOnClick();
		}
	}

	void OnClick() {
		if( !isClickHandled ) {
			isClickHandled = true;
			DoOnClick();
		}
	}

	private void DoOnClick() {
		if( !enabled ) {
			return;
		}

		//if the user has new data, we need to make sure to apply it before doing anything else.
		Synchronizer synchronizer = Synchronizer.weakInstance;
		// When newer user data is waiting, the click applies it and is then swallowed; the target
		// gets no message.
		if( synchronizer != null && synchronizer.needsToApplyNewData ) {
			synchronizer.ApplyDownloadedUserData();
			return;
		}

		if( clickTarget != null
			&& !String.IsNullOrEmpty( functionName ) ) {
			// The sound and listener fire only when a click message is actually sent.
			if( clickSound == ClickSound.OnClick ) {
				GameSoundManager.instance.PlayMenuClick();
			}

			if( clickListener != null ) {
				clickListener( this );
			}

			ClickEvent evt = new ClickEvent( arguments );
			clickTarget.SendMessage( "OnClick" + functionName, evt, SendMessageOptions.RequireReceiver );
		}
	}

	[Serializable]
	public class RedirectInput {
		public InfiniteScroll[] infiniteScrollView;
		public UIScrollView[] scrollView;
	}

	private void FindScrollView() {
		// Leaves assigned views alone; the search runs only when every entry is null or missing.
		if( redirectInput.scrollView != null ) {
			for( int i = 0; i < redirectInput.scrollView.Length; ++i ) {
				if( redirectInput.scrollView[ i ] != null ) {
					return;
				}
			}
		}

		if( redirectInput.infiniteScrollView != null ) {
			for( int i = 0; i < redirectInput.infiniteScrollView.Length; ++i ) {
				if( redirectInput.infiniteScrollView[ i ] != null ) {
					return;
				}
			}
		}

		UIScrollView scrollView = GetComponentBackwards<UIScrollView>( gameObject );
		// If nothing is found the field stays unset, so the search runs again on the next press or
		// drag.
		if( scrollView != null ) {
			redirectInput.scrollView = new UIScrollView[ ] { scrollView };
		}
	}

	/// <summary>
	/// Checks the object itself first, then each parent in turn up to the root, and returns null if
	/// none has a T.
	/// </summary>
	private T GetComponentBackwards<T>( GameObject searchFrom ) where T : Component {
		T component = searchFrom.GetComponent<T>();
		if( component == null ) {
			Transform parent = searchFrom.transform.parent;

			if( parent ) {
				component = GetComponentBackwards<T>( parent.gameObject );
			}
		}

		return component;
	}

	protected virtual void SwitchMenu( string nextMenu ) {
		// The literal "Back" goes back one menu; any other string is pushed as a menu name.
		if( nextMenu == "Back" ) {
			MenuSystem.instance.Pop();
		}
		else {
			MenuSystem.instance.Push( nextMenu );
		}
	}

	[Conditional( "UNITY_EDITOR" )]
	protected virtual void AssertStart() {
	}

	public abstract class Event {
		public List<string> arguments;
		public Event(List<string> args) {
			arguments = args;
		}
	}

	public class ClickEvent : Event {
		public ClickEvent(List<string> args) : base(args) {
		}
	}

	public class HoverEvent : Event {
		public bool isOver;
		public HoverEvent(bool isOver, List<string> args) : base(args) {
			this.isOver = isOver;
		}
	}

	public class PressEvent : Event {
		public bool pressed;
		public PressEvent(bool pressed, List<string> args) : base(args) {
			this.pressed = pressed;
		}
	}

	public enum ClickSound {
		OnPress,
		OnClick,
		Off
    }
}
