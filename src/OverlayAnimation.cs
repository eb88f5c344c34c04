using UnityEngine;

public class OverlayAnimation : MonoBehaviour {
	
	public float startDelay = 0;
	private float delayTimer = 0;
	
	public Vector3 positionOffset = new Vector3(-1.0f, 1.0f, -5.0f);
	
	private Animator animator;
	
	// Use this for initialization
	void Start () {
		
		//the properties of the animator state machine are set in the inspector
		
		animator = GetComponent<Animator>();
		
		// Overwrites any inspector-set local position.
		transform.localPosition = positionOffset;
		delayTimer = startDelay;
		
		//in case we need the animation to start at the beginning, before the timer
		if(delayTimer == 0)
		{
			animator.SetBool("start", true);
		}
	}
	
	// Update is called once per frame
	void Update () {
		
		if(delayTimer > 0)
		{
			delayTimer -= Time.deltaTime;
			
			if(delayTimer <= 0)
			{
				//we don't reduce the delayTimer value here in case we've got a very big delta time
				
				animator.SetBool("start", true);
				
				// Zero stops any further countdown.
				delayTimer = 0;
			}
		}
	}
}
