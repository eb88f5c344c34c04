/*
 * A checkbox that can join a radio group under radioButtonRoot, where checking one unchecks every
 * other selector sharing that root. Each real change tweens the check and background sprites,
 * notifies onStateChange and the receiver's function, and plays an optional animation. Objects
 * named World and Flag also switch between two panels.
 */
using UnityEngine;

/// <summary>
/// Simple toggle that allows the selection of multiple or single choice options. For single selection / radio box option groups the toggles
/// should share the same radioButtonRoot. Selecting the "World" or "Flag" option also shows the matching panel.
/// </summary>
[AddComponentMenu("NGUI/Interaction/Checkbox")]
public class GridSelector : MonoBehaviour
{
    public static GridSelector current;

	public GameObject panelOne;
	public GameObject panelTwo;

    public UISprite defaultBg; // bkgd sprite, set outside of tween controller
    public UISprite checkSprite;
    public Animation checkAnimation;
    public Transform radioButtonRoot;
    public GameObject eventReceiver;
    public bool startsChecked = true;
    public string functionName = "OnActivate";
    public delegate void OnStateChange(bool state);
    public OnStateChange onStateChange;
    [HideInInspector][SerializeField] private bool option = false;
    private bool mChecked = true;
    private bool mStarted = false;
    private Transform mTrans;

    /// <summary>
    /// Returns whether the toggle is checked.
    /// </summary>

    public bool isChecked { get { return mChecked; } set { if (radioButtonRoot == null || value || mStarted == false) Set(value); } }

    void Awake()
    {
        mTrans = transform;

        if (checkSprite != null)
        {
            checkSprite.alpha = startsChecked ? 1f : 0f;
        }

        // When option is set, the parent becomes the radio root if none was assigned, and the flag
        // is cleared so this runs only once.
        if (option)
        {
            option = false;
            if (radioButtonRoot == null) radioButtonRoot = mTrans.parent;
        }
    }

    void Start()
    {
        if (eventReceiver == null) eventReceiver = gameObject;
        // Seeding mChecked with the opposite value forces Set down its change branch, so the
        // starting state fires the callbacks and unchecks siblings.
        mChecked = !startsChecked;
        mStarted = true;
        Set(startsChecked);
    }

    void OnClick() { if (enabled) isChecked = !isChecked; }

    void Set(bool state)
    {
        if (!mStarted)
        {
            mChecked = state;
            startsChecked = state;
            if (checkSprite != null)
            {
                checkSprite.alpha = state ? 1f : 0f;
            }
        }
        else if (mChecked != state)
        {
            // Only checking propagates to the group. Group members are looked up including
            // inactive ones.
            if (radioButtonRoot != null && state)
            {
                GridSelector[] ts = radioButtonRoot.GetComponentsInChildren<GridSelector>(true);

                for (int i = 0, imax = ts.Length; i < imax; ++i)
                {
                    GridSelector t = ts[i];
                    if (t != this && t.radioButtonRoot == radioButtonRoot) t.Set(false);
                }
            }

            mChecked = state;

            if (checkSprite != null)
            {
                TweenAlpha.Begin(checkSprite.gameObject, 0.15f, mChecked ? 1f : 0f);
                // defaultBg is used without a null check whenever checkSprite is set, so it must
                // be assigned as well.
                TweenAlpha.Begin(defaultBg.gameObject, 0.15f, mChecked ? 0f : 1f);
                
				// This also runs on uncheck. When Flag is checked, World is unchecked first and
				// turns panelOne on, then Flag's own pass turns panelTwo on, so the newly checked
				// option wins.
				if(this.gameObject.name == "World"){
					NGUITools.SetActive(panelOne, true);
					NGUITools.SetActive(panelTwo, false);
				}else if(this.gameObject.name == "Flag"){
					NGUITools.SetActive(panelOne, false);
					NGUITools.SetActive(panelTwo, true);
				}
				
            }

            // current points at the changing selector only while the callbacks below run.
            current = this;
            if (onStateChange != null) onStateChange(mChecked);

            if (eventReceiver != null && !string.IsNullOrEmpty(functionName))
                eventReceiver.SendMessage(functionName, mChecked, SendMessageOptions.DontRequireReceiver);
            current = null;

            if (checkAnimation != null) ActiveAnimation.Play(checkAnimation, state ? AnimationOrTween.Direction.Forward : AnimationOrTween.Direction.Reverse);
        }
    }
}
