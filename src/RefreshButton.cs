/*
 * Drives the loading animator's refreshing and failed flags from a three-way state.
 */
using UnityEngine;

[RequireComponent(typeof(MenuButton))]
public class RefreshButton : MonoBehaviour {
	public enum State {
		Normal,
		Loading,
		Failure
	}

	[SerializeField] Animator loadingAnimation;

	State m_state = State.Normal;

	public State state {
		get { return m_state; }
		set {
			// Repeated values, and any change made while the component is inactive, are ignored
			// without storing the new state.
			if (m_state == value || !isActiveAndEnabled) {
				return;
			}
			m_state = value;
			loadingAnimation.SetBool("refreshing", state == State.Loading);
			loadingAnimation.SetBool("failed", state == State.Failure);
		}
	}
}
