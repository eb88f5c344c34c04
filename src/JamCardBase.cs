using UnityEngine;

/// <summary>
/// A card in the jam menu, consisting of a top bar, card, and slide-out panel.
/// </summary>
public abstract class JamCardBase : ClickTarget
{
    /// <summary>
    /// Card identifier, for persistency.
    /// </summary>
    public string id
    {
        get;
        set;
    }

    public bool isSlideOutPanelOpen
    {
        get;
        private set;
    }

    /// <summary>
    /// Cached so we can scroll this into view when expanding the slide-out.
    /// </summary>
    public Vector3 startPosition
    {
        get;
        private set;
    }

    /// <summary>
    /// Cached so we can pass it to the Stat class to calculate times vs world best.
    /// </summary>
    public JamMenu jamMenu;

    /// <summary>
    /// In separate field because different cards have different sidebar widths.
    /// </summary>
    public int slideOutDistance;

    /// <summary>
    /// Animator for sliding out the Stat class.
    /// </summary>
    [SerializeField]
    private Animator slideOutAnimator;

    [SerializeField]
    private float centerToSlideOutEdge;

    [SerializeField]
    private float centerToCardEdge;

    private float halfScreenWidth;

    /// <summary>
    /// Protected so only subclasses are created.
    /// </summary>
    protected JamCardBase()
    {
    }

    /// <summary>
    /// Keeps the slide-out hidden until it is first opened.
    /// </summary>
    protected virtual void Awake()
    {
        if (slideOutAnimator != null)
        {
            slideOutAnimator.gameObject.SetActive(false);
        }
    }

    #region UI Logic
    protected virtual void Start()
    {
        if (slideOutAnimator != null && slideOutAnimator.isInitialized)
        {
            slideOutAnimator.SetBool("Out", isSlideOutPanelOpen);
        }

        // JamMenu exists in JamMenu and GameWorld cases. HAX.
        if (jamMenu != null)
        {
            // halfScreenWidth stays 0 when jamMenu is null, which shifts ScrollCard's centring.
            halfScreenWidth = Platform.GetMenuScreenWidth(jamMenu.scrollView.panel.root) / 2;
        }
    }

    public void SetSlideOutPanelOpen(bool open, bool instant)
    {
        // The animator object has to be active before the Animator is initialised and the state is
        // set.
        if(open)
        {
            // We need to enable this now, so animation can be played.
            slideOutAnimator.gameObject.SetActive(true);
        }

        isSlideOutPanelOpen = open;

        if (slideOutAnimator.isInitialized)
        {
            slideOutAnimator.SetBool("Out", isSlideOutPanelOpen);

            if (instant)
            {
                if (open)
                {
                    // Normalised time 1 jumps straight to the end of the state, skipping the
                    // animation.
                    slideOutAnimator.Play("Out", 0, 1);
                }
                else
                {
                    slideOutAnimator.Play("In", 0, 1);
                }
            }
            else
            {
                GameSoundManager.instance.PlayMenuCardSwoosh();
            }
        }
    }

    /// <summary>
    /// Need to cache the start position of the card, so we can scroll it into the center of view when opening the slide-out panel.
    /// </summary>
    public void SaveStartPosition()
    {
        startPosition = transform.localPosition;
    }

    /// <summary>
    /// Move the card in the desired direction.
    /// </summary>
    /// <param name="duration">How long should the transition last.</param>
    /// <param name="curve">The transition curve.</param>
    /// <param name="instant">Whether to apply the transition instantly.</param>
    public void PushCard(float distance, float duration, AnimationCurve curve, bool instant)
    {
        // Offsets are measured from the saved start, not the current position, so repeated pushes
        // do not accumulate.
        Vector3 targetPosition = startPosition;
        targetPosition.x += distance;

        if (transform.localPosition != targetPosition)
        {
            if (instant)
            {
                transform.localPosition = targetPosition;
            }
            else
            {
                TweenPosition tween = TweenPosition.Begin(gameObject, duration, targetPosition);
                tween.animationCurve = curve;
            }
        }
    }

    /// <summary>
    /// Reset the card back to empty state (no attempts).
    /// </summary>
    public virtual void ClearStats()
    {
    }

    /// <summary>
    /// Toggles the panel, re-lays out the cards, and when opening scrolls so the panel edge is in
    /// view.
    /// </summary>
    private void OnClickStats()
    {
        bool isOpening = !isSlideOutPanelOpen;
        SetSlideOutPanelOpen(isOpening, false);
        jamMenu.PushCards(false);

        if (isOpening)
        {
            ScrollCard(centerToSlideOutEdge, 1.0f);
        }
    }

    public void ScrollCardToEdge()
    {
        // If we close the side panel before this is called, things get odd.
        if (!isSlideOutPanelOpen)
        {
            ScrollCard(centerToCardEdge, -1.0f);
        }
    }

    /// <summary>
    /// Deactivates only if the panel is still closed, since it may have been reopened during the
    /// close animation.
    /// </summary>
    public void OnSidePanelClosed()
    {
        if (!isSlideOutPanelOpen)
        {
            slideOutAnimator.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Smoothly slide the card so the specified point is near the center of the screen.
    /// </summary>
    /// <param name="distanceFromScreenEdge">Which point of the card should we try to keep on screen.</param>
    /// <param name="direction">Which direction should we move the card in, when the card is partially offscreen.</param>
    private void ScrollCard(float distanceFromScreenEdge, float direction)
    {
        Vector3 targetPosition = jamMenu.scrollView.transform.localPosition;

        float cardX = targetPosition.x + transform.localPosition.x;
        float distanceToCenter = halfScreenWidth - cardX;
        // How far the chosen point on the card sits from the screen-centre target. The card only
        // moves when this has the same sign as direction: +1 when opening, -1 when scrolling back
        // to the card edge.
        float distanceToTarget = distanceFromScreenEdge - distanceToCenter;

        if (Mathf.Sign(distanceToTarget) == Mathf.Sign(direction))
        {
            targetPosition.x -= distanceToTarget;

            // We need to stop the card drag by finger, otherwise we're fighting at whack
            jamMenu.scrollView.StopMomentum();
            // Stops the drag's momentum and spring first, so they do not pull against the new
            // target.
            jamMenu.scrollView.DisableSpring();

            // Enable spring. It will disable itself after the movement is complete.
            GameObject go = jamMenu.scrollView.gameObject;
            SpringPanel spring = go.GetComponent<SpringPanel>();
            spring.enabled = true;
            spring.target = targetPosition;
        }
    }
    #endregion
}
