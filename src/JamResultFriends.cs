/*
 * Animates the player's portrait past up to two friend portraits on a result screen. It is driven
 * by the normalized time and the delay and completion flags inherited from JamResultAnimation.
 * Start records three anchor spots from where the portraits sit in the scene and reduces the
 * layout to a lone centered player. Init then lays the portraits out from those anchors according
 * to friendsAhead, and each Update moves them according to passedFriends. When the player's x
 * overtakes a friend, that friend's drawing depths are reordered and a check mark scales in.
 */
using UnityEngine;

public class JamResultFriends : JamResultAnimation{

	[SerializeField] public UITexture playerAvatar;
	[SerializeField] public UITexture friend1Avatar;
	[SerializeField] public UITexture friend2Avatar;
	[SerializeField] public UISprite playerFrame;
	[SerializeField] public UISprite friend1Frame;
	[SerializeField] public UISprite friend2Frame;
	[SerializeField] public UISprite friend1Checked;
	[SerializeField] public UISprite friend2Checked;
	public GameObject playerGameObject;
	public GameObject friend1GameObject;
	public GameObject friend2GameObject;
	/// <summary>
	/// Share of the normalized timeline spent paused between the two swaps; each swap gets half of
	/// what remains.
	/// </summary>
	[Range(0, 1)]
	public float portraitSwapPauseLength;

	/// <summary>
	/// Chooses how many swaps AnimatePortraits plays: 0 plays none, 1 swaps with friend2, 2 also
	/// swaps with friend1.
	/// </summary>
	[HideInInspector]
	public int passedFriends = 0;
	/// <summary>
	/// Chooses the layout Init builds: two or more shows all three portraits, one shows the player
	/// and friend2 only.
	/// </summary>
	[HideInInspector]
	public int friendsAhead = 0;

	private Vector3 bottomLeftPosition;
	private Vector3 centerPosition;
	private Vector3 topRightPosition;

	private bool passedFriendOne;
	private bool passedFriendTwo;
	
	private bool isPortraitAnimationComplete = false;

	public override void Start(){
		base.Start();
		// The anchors come from each portrait's scene placement, so they must be read before the
		// player is moved to the center below.
		bottomLeftPosition = CloneVector(playerGameObject.transform.localPosition);
		centerPosition	   = CloneVector(friend2GameObject.transform.localPosition);
		topRightPosition   = CloneVector(friend1GameObject.transform.localPosition);
		friend1Checked.gameObject.SetActive(false);
		friend2Checked.gameObject.SetActive(false);
		playerGameObject.SetActive(true);
		friend1GameObject.SetActive(false);
		friend2GameObject.SetActive(false);
		playerGameObject.transform.localPosition = centerPosition;
	}

	public override void Update(){
		base.Update();

		// Animation runs only after the base delay has ended. One last call after completion lets
		// the two-pass branch snap to its final spots.
		if(delayDone && !animationDone){
			AnimatePortraits();
		} else if(animationDone && !isPortraitAnimationComplete){
			isPortraitAnimationComplete = true;
			AnimatePortraits();
		}
	}

	public void Init(){
		// Reads the anchors captured in Start; with zero friends ahead nothing changes and the
		// player stays centered.
		if(friendsAhead >= 2){
			playerGameObject.SetActive(true);
			friend1GameObject.SetActive(true);
			friend2GameObject.SetActive(true);
			playerGameObject.transform.localPosition = bottomLeftPosition;
			friend2GameObject.transform.localPosition = centerPosition;
			friend1GameObject.transform.localPosition = topRightPosition;
		} else if(friendsAhead == 1){
			// Shifts the layout half a step toward top-right: anchors (0,0), (100,50), (200,100)
			// become bottom-left (50,25) and center (150,75). AnimatePortraits later lerps between
			// these shifted values.
			bottomLeftPosition = (bottomLeftPosition + centerPosition) * 0.5f;
			centerPosition = (topRightPosition + centerPosition) * 0.5f;
			playerGameObject.SetActive(true);
			friend1GameObject.SetActive(false);
			friend2GameObject.SetActive(true);
			playerGameObject.transform.localPosition = bottomLeftPosition;
			friend2GameObject.transform.localPosition = centerPosition;
		}
	}

	void AnimatePortraits(){
		if(passedFriends == 0){return;}
		float t = normalizedT;
		if(passedFriends == 1){
			// With a pause of 0.4 this is 0.3, so the player and friend2 trade places over t in
			// [0, 0.3); after that, this branch leaves positions as last set.
			float normalizedPauseLength = (1 - portraitSwapPauseLength) / 2;
			float normalizedPauseLocation = 0f;
			
			if(t < normalizedPauseLength){
				normalizedPauseLocation = t/normalizedPauseLength;
				playerGameObject.transform.localPosition  = VectorLerp(bottomLeftPosition, centerPosition, normalizedPauseLocation);
				friend2GameObject.transform.localPosition = VectorLerp(centerPosition, bottomLeftPosition, normalizedPauseLocation);
			}
			CheckPassedFriendTwo();

		} else if(passedFriends == 2){
			float normalizedPauseLength = (1 - portraitSwapPauseLength) / 2;
			// With a pause of 0.4 the end is 0.7: friend2 is held at bottom-left for t in [0.3,
			// 0.7), and the swap with friend1 runs over [0.7, 1].
			float normalizedPauseEndLocation = 1 - normalizedPauseLength;
			float normalizedPauseLocation = 0f;
			
			if(t < normalizedPauseLength){
				normalizedPauseLocation = t/normalizedPauseLength;
				playerGameObject.transform.localPosition  = VectorLerp(bottomLeftPosition, centerPosition, normalizedPauseLocation);
				friend2GameObject.transform.localPosition = VectorLerp(centerPosition, bottomLeftPosition, normalizedPauseLocation);
			} else if(t < normalizedPauseEndLocation){
				friend2GameObject.transform.localPosition = bottomLeftPosition;
			} else if(t >= normalizedPauseEndLocation){
				// On the final call after completion, positions jump straight to their ends
				// instead of following t.
				if(isPortraitAnimationComplete){
					playerGameObject.transform.localPosition = topRightPosition;
					friend1GameObject.transform.localPosition = centerPosition;
				} else {
					// Mathf.Lerp clamps its factor to [0, 1], so t past 1 cannot push the
					// portraits beyond the anchors.
					normalizedPauseLocation = (t - normalizedPauseEndLocation)/normalizedPauseLength;
					playerGameObject.transform.localPosition  = VectorLerp(centerPosition, topRightPosition, normalizedPauseLocation);
					friend1GameObject.transform.localPosition = VectorLerp(topRightPosition, centerPosition, normalizedPauseLocation);
				}
			}
			CheckPassedFriendOne();
			CheckPassedFriendTwo();
		}

		
	}

	void CheckPassedFriendOne(){
		if(!passedFriendOne){
			// The flag makes this one-shot, so the depth change and check tween never replay.
			// After passing, the player sits at depths 4 and 5 and friend1 at 7 to 9.
			if(playerGameObject.transform.localPosition.x > friend1GameObject.transform.localPosition.x){
				passedFriendOne = true;
				playerAvatar.depth = 4;
				playerFrame.depth = 5;
				friend1Avatar.depth = 7;
				friend1Frame.depth = 8;
				friend1Checked.depth = 9;
				friend1Checked.gameObject.SetActive(true);
				friend1Checked.gameObject.GetComponent<TweenScale>().PlayForward();
			}
		}
	}

	void CheckPassedFriendTwo(){
		if(!passedFriendTwo){
			// Compares x only, so only horizontal overtaking counts. After passing, the player
			// sits at depths 7 and 8 and friend2 at 10 to 12.
			if(playerGameObject.transform.localPosition.x > friend2GameObject.transform.localPosition.x){
				passedFriendTwo = true;
				playerAvatar.depth = 7;
				playerFrame.depth = 8;
				friend2Avatar.depth = 10;
				friend2Frame.depth = 11;
				friend2Checked.depth = 12;
				friend2Checked.gameObject.SetActive(true);
				friend2Checked.gameObject.GetComponent<TweenScale>().PlayForward();
			}
		}
	}

	/// <summary>
	/// Returns a component-wise copy of the vector.
	/// </summary>
	Vector3 CloneVector(Vector3 vector){
		return new Vector3(vector.x, vector.y, vector.z);
	}

	/// <summary>
	/// Applies Mathf.Lerp to each component, with the factor clamped to [0, 1].
	/// </summary>
	Vector3 VectorLerp(Vector3 a, Vector3 b, float t){
		return new Vector3(Mathf.Lerp(a.x, b.x, t), Mathf.Lerp(a.y, b.y, t), Mathf.Lerp(a.z, b.z, t));
	}


}
