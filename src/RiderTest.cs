/*
 * Drives the rider-and-bike Animator directly from setter calls, without a physics bike. Each
 * Update blends a random pedal variation, moves and leans characterRoot toward targets derived
 * from the offset and lean inputs, and feeds force and RPM. It also picks the front foot from the
 * Pedal cycle and copies Animator floats into the IK solver weights. The Animator is fetched from
 * this GameObject in Start, so the setters rely on Start having run.
 */
using UnityEngine;
using System.Collections.Generic;
using RootMotion.FinalIK;

public class RiderTest : MonoBehaviour
{

    /// <summary>
    /// Pairs an Animator float name with a LimbIK, whose solver weights Update sets from that
    /// float.
    /// </summary>
    [System.Serializable]
    public class RiderIK
    {
        public string id;
        public LimbIK ik;
    }

    public Transform characterRoot;
    public Vector2 offsetPositionMax;
    public Vector2 offsetPositionMin;
    public Vector2 leanMinMax;
    public int pedalVariations;
    public Vector2 pedalVariationPlayTime;
    public Vector2 pedalVariationBlendSpeed;


    /// <summary>
    /// A list of IK targets.
    /// </summary>
    public List<RiderIK> riderIks;

    public Transform middlePoint;

    /// <summary>
    /// Offset input in -1..1 per axis, mapped to a position between offsetPositionMin and
    /// offsetPositionMax.
    /// </summary>
    Vector2 offsetDir;
    float force;
    float pedalSpeed;
    float lean;
    float currentPedalVariation;
    float targetPedalVariation;
    float currentPedalVariationBlendSpeed;
    float pedalVariationTime;

    bool autoPedal;
    bool jump;
    Animator riderAndBikeAnimator;

    void Start()
    {
        riderAndBikeAnimator = GetComponent<Animator>();
    }

    void Update()
    {
        // The timer picks a new random variation target, blend speed and duration when it runs
        // out; otherwise it counts down and eases toward the target.
        if(pedalVariationTime <= 0f) {
            targetPedalVariation = UnityEngine.Random.Range(0f, pedalVariations - 1);
            currentPedalVariationBlendSpeed = UnityEngine.Random.Range(pedalVariationBlendSpeed.x, pedalVariationBlendSpeed.y);
            pedalVariationTime = UnityEngine.Random.Range(pedalVariationPlayTime.x, pedalVariationPlayTime.y);
        } else {
            pedalVariationTime -= Time.deltaTime;
            currentPedalVariation = Mathf.Lerp(currentPedalVariation, targetPedalVariation, Time.deltaTime * currentPedalVariationBlendSpeed);
        }

        riderAndBikeAnimator.SetFloat("PedalVariation", currentPedalVariation);

        // Offsets are clamped to -1..1 and then mapped to 0..1: -1 gives 0, 0 gives 0.5 and 1
        // gives 1, selecting the min, midpoint or max of the offset box.
        offsetDir.x = Mathf.Clamp(offsetDir.x, -1f, 1f);
        offsetDir.y = Mathf.Clamp(offsetDir.y, -1f, 1f);

        Vector2 offsetPos;
        offsetPos.x = Mathf.InverseLerp(-1f, 1f, offsetDir.x);
        offsetPos.y = Mathf.InverseLerp(-1f, 1f, offsetDir.y);

        Vector3 characterRootPos = characterRoot.position;
        characterRootPos.x = Mathf.Lerp(offsetPositionMin.x, offsetPositionMax.x, offsetPos.x);
        characterRootPos.y = Mathf.Lerp(offsetPositionMin.y, offsetPositionMax.y, offsetPos.y);

        // Moves at most 8 units per second toward the target, so a jump in offset glides instead
        // of snapping; z stays unchanged.
        characterRoot.position = Vector3.MoveTowards(characterRoot.position, characterRootPos, Time.deltaTime * 8f);

        riderAndBikeAnimator.SetFloat("OffsetX", offsetDir.x);
        riderAndBikeAnimator.SetFloat("OffsetY", offsetDir.y);

        // A lean of 0..1 picks a z angle between leanMinMax.x and leanMinMax.y, and the root turns
        // toward it by at most 35 degrees per second.
        float targetRotatationZ = Mathf.Lerp(leanMinMax.x, leanMinMax.y, lean);
        Quaternion lean_pose_rot = Quaternion.Euler(new Vector3(0f, 0f, targetRotatationZ));
        characterRoot.rotation = Quaternion.RotateTowards(characterRoot.rotation, lean_pose_rot, Time.deltaTime * 35f);

        riderAndBikeAnimator.SetFloat("Force", force);
        riderAndBikeAnimator.SetFloat("RPM", pedalSpeed);

        var info = riderAndBikeAnimator.GetCurrentAnimatorStateInfo(0);
        if (info.IsName("Pedal"))
        {
            // The fractional part of normalizedTime picks the front foot: below 0.5 the right foot
            // is forward (1), otherwise 0. At 3.25 the value is 1.
            float timeInState = info.normalizedTime;
            timeInState -= Mathf.Floor(timeInState);
            if (timeInState >= 0.5f)
            {
                riderAndBikeAnimator.SetFloat("RightFootForward", 0f);
            }
            else
            {
                riderAndBikeAnimator.SetFloat("RightFootForward", 1f);
            }
        }

        // Each Animator float named by id drives all three solver weights, so animation curves
        // fade each limb's IK.
        for (int i = 0; i < riderIks.Count; i++) {
            riderIks[i].ik.solver.bendModifierWeight = riderAndBikeAnimator.GetFloat(riderIks[i].id);
            riderIks[i].ik.solver.IKPositionWeight = riderAndBikeAnimator.GetFloat(riderIks[i].id);
            riderIks[i].ik.solver.IKRotationWeight = riderAndBikeAnimator.GetFloat(riderIks[i].id);
        }
    }

    /// <summary>
    /// Sets the pedal force.
    /// </summary>
    /// <param name="newForce">New force.</param>
    public void SetForce(float newForce)
    {
        force = newForce;
    }

    /// <summary>
    /// Sets the speed of the pedaling.
    /// </summary>
    /// <param name="newSpeed">New speed.</param>
    public void SetPedalSpeed( float newSpeed )
    {
        // Mathf.Lerp clamps its factor, so speeds map to 1..3 and any input above 1 gives 3.
        pedalSpeed = Mathf.Lerp(1f, 3f, newSpeed);
    }

    /// <summary>
    /// Sets the lean force.
    /// </summary>
    /// <param name="newLean">New lean.</param>
    public void SetLean(float newLean)
    {
        lean = newLean;
    }

    public void SetOffset(Vector2 newOffsetDir)
    {
        offsetDir = newOffsetDir;
    }

    /// <summary>
    /// Sets if is pedaling.
    /// </summary>
    /// <param name="pedaling">If set to <c>true</c> pedaling.</param>
    public void SetPedal(bool pedaling)
    {
        // Manual pedalling is ignored while auto-pedal is on.
        if(!autoPedal)
            riderAndBikeAnimator.SetBool("Accelerating", pedaling);
    }

    public bool ToggleAutoPedal()
    {
        // Writes the new state to Accelerating, so switching auto-pedal off also stops
        // acceleration until the next SetPedal; returns the new state.
        autoPedal = !autoPedal;
        riderAndBikeAnimator.SetBool("Accelerating", autoPedal );
        return autoPedal;
    }

    /// <summary>
    /// Does a trick.
    /// </summary>
    /// <param name="trickIndex">Trick index.</param>
    public void DoTrick(int trickIndex)
    {
        riderAndBikeAnimator.SetBool("DoTrick", true );
        riderAndBikeAnimator.SetFloat("TrickIndex", (float)trickIndex);
    }

    /// <summary>
    /// Resets the trick bool to stop doing a trick.
    /// </summary>
    public void ResetTrickBool()
    {
        riderAndBikeAnimator.SetBool("DoTrick", false );
    }

    /// <summary>
    /// Called by the animation clip to indicate it is safe to land. Cancel trick button pressing etc.
    /// </summary>
    public void SafeToLand()
    {
        Debug.Log("It is safe to land now ass hat");
    }
}
