/*
 * Drives the dust effect behind both wheels of a bike. UpdateTrail advances its state by
 * Time.fixedDeltaTime per call: UV scroll, a smoothed dust speed, a fade alpha, each wheel's
 * contact point and the animators' active flags. LateUpdate then tints the material with the
 * track's light colour and lays each joint chain along the track from its contact point.
 * dustMaterial must be set, by LoadMaterial or otherwise, before either runs, and Awake removes
 * the object when no GameSystem exists.
 */
using UnityEngine;
using System.Collections.Generic;

public class DustTrail : MonoBehaviour {

    [Header("Settings")]
    public float yOffset;
    public float rearOffsetX;
    public float frontOffsetX;
    public float xSeparation;
    public float dustAppearAfterRampDistance;
    public float minAnimationSpeed;
    public float maxAnimationSpeed;

    [Header("References")]
    public Renderer dustMesh;
    public List<Transform> rearJoints;
    public List<Transform> frontJoints;
    public Transform rearBumpJoint;
    public Transform frontBumpJoint;
    public Animator frontAnimator;
    public Animator rearAnimator;

    [HideInInspector]
    public bool isPowerSliding;

    public Material dustMaterial;

    float dustSpeed;
    float dustUVScroll;
    float dustAlpha;

    Vector3 rearContactPoint;
    Vector3 frontContactPoint;
    bool isRearInAir;
    bool isFrontInAir;

    int activeParameter;
    int notActiveState;
    int speedProperty;
    int scrollProperty;
    int colorProperty;

    void Awake() {
        activeParameter = Animator.StringToHash("active");
        notActiveState = Animator.StringToHash("Not Active");
        speedProperty = Shader.PropertyToID("_Speed");
        scrollProperty = Shader.PropertyToID("_Scroll");
        colorProperty = Shader.PropertyToID("_Color");

        if (!GameSystem.hasInstance) {
            DestroyImmediate(gameObject);
        }
    }

    /// <summary>
    /// Copies the environment's material so later SetFloat and SetColor calls change only this
    /// trail. The dictionary must hold a string under the key dust.
    /// </summary>
    public void LoadMaterial(Dictionary<string, object> environemnt) {
        string materialName = (string) environemnt["dust"];
        Material material = GameResources.LoadMaterial(materialName);
        dustMaterial = new Material(material);
        dustMesh.sharedMaterial = dustMaterial;
    }

    /// <summary>
    /// Only clears power sliding; alpha, speed and scroll keep their values.
    /// </summary>
    public void Reset() {
        isPowerSliding = false;
    }

    public void UpdateTrail(Vector3 frontWheelCenter, Vector3 rearWheelCenter, bool frontContact, bool rearContact, 
        float frontDistToGround, float rearDistToGround, float bikeSpeed, bool isThrottling) {

        // Example: bikeSpeed 32.5 gives v2f 0.5 and an advance of 2.25 per second, which is 0.045
        // per call at a 0.02 step. A single subtraction keeps the scroll in range because each
        // step is far below 1.
        float v2f = Mathf.InverseLerp(5.0f, 60.0f, bikeSpeed);
        float animationAdvance = 4.5f * v2f;
        dustUVScroll += animationAdvance * Time.fixedDeltaTime;
        if (dustUVScroll > 1.0f) {
            dustUVScroll -= 1.0f;
        }
        
        // Example: bikeSpeed 40 gives v1f 0.5. InverseLerp already clamps it, so LerpUnclamped
        // stays between the min and max animation speeds.
        float v1f = Mathf.InverseLerp(10.0f, 70.0f, bikeSpeed);

        float animationSpeed = Mathf.LerpUnclamped(minAnimationSpeed, maxAnimationSpeed, v1f);
        // Hysteresis: a wheel within 0.3 of the ground still counts as touching unless it was
        // already airborne, so a short hop keeps the dust going, and an airborne wheel needs real
        // contact to count again.
        if (rearContact || (rearDistToGround < 0.3f && !isRearInAir)) {
            if (rearAnimator.isInitialized) {
                // Jumping to the inactive state before setting the flag restarts the animation
                // from its beginning each time the wheel lands.
                if (!rearAnimator.GetBool(activeParameter)) {
                    rearAnimator.Play(notActiveState);
                    rearAnimator.SetBool(activeParameter, true);
                }
                rearAnimator.speed = animationSpeed;
            }
            rearContactPoint = rearWheelCenter;
            rearContactPoint.x += rearOffsetX;
            isRearInAir = false;
        }
        else {
            if (rearAnimator.isInitialized) {
                rearAnimator.SetBool(activeParameter, false);
            }
            isRearInAir = true;
        }
        if (frontContact || (frontDistToGround < 0.3f && !isFrontInAir)) {
            if (frontAnimator.isInitialized) {
                if (!frontAnimator.GetBool(activeParameter)) {
                    frontAnimator.Play(notActiveState);
                    frontAnimator.SetBool(activeParameter, true);
                }
                frontAnimator.speed = animationSpeed;
            }
            frontContactPoint = frontWheelCenter;
            frontContactPoint.x += frontOffsetX;
            isFrontInAir = false;
        } 
        else {
            if (frontAnimator.isInitialized) {
                frontAnimator.SetBool(activeParameter, false);
            }
            isFrontInAir = true;
        }

        // With a 0.02 step the speed closes 1.6 percent of the gap to v1f per call, so it rises
        // and falls gradually.
        dustSpeed = Mathf.Lerp(dustSpeed, v1f, 0.8f * Time.fixedDeltaTime);
       
        if (isThrottling && !isPowerSliding) {
            dustAlpha +=  4.0f * Time.fixedDeltaTime;
        }
        else {
            dustAlpha -=  0.9f * Time.fixedDeltaTime;
        }
        // The speed cap limits opacity: full alpha needs v1f of at least one third, which is
        // bikeSpeed 30, while at bikeSpeed 16 alpha stops at 0.3.
        dustAlpha = Mathf.Min(dustAlpha, v1f * 3.0f);
        dustAlpha = Mathf.Clamp01(dustAlpha);
        if (dustAlpha == 0.0f) {
            dustSpeed = 0.0f;
        }

        if (GameSystem.hasInstance && GameSystem.instance.level != null) {
            TrackMesh track = GameSystem.instance.level.track;
            // Keeps the dust hidden until the rear wheel is dustAppearAfterRampDistance past the
            // lap start.
            if (rearWheelCenter.x < track.startLapPosition.x + dustAppearAfterRampDistance) {
                dustAlpha = 0.0f;
                dustSpeed = 0.0f;
            }
        }

        dustMaterial.SetFloat(speedProperty, dustSpeed);
        dustMaterial.SetFloat(scrollProperty, dustUVScroll);
        rearBumpJoint.localScale = new Vector3(1.0f, dustSpeed, 1.0f);
        frontBumpJoint.localScale = new Vector3(1.0f, dustSpeed, 1.0f);
    }

    void UpdateJoints(List<Transform> joints, Transform bumpJoint, Vector3 contactPoint, float minScaleY, float maxScaleY) {
        TrackMesh track = GameSystem.instance.level.track;
        float scaleY = Mathf.Lerp(minScaleY, maxScaleY, dustSpeed);
        for (int i = 0; i < joints.Count; i++) {
            Vector3 jointPos = joints[i].position;
            Vector3 jointScale = joints[i].localScale;
            // Later joints trail each previous joint by xSeparation toward negative x, using its
            // position already set earlier in this loop.
            if (i == 0) { jointPos.x = contactPoint.x; }
            else { jointPos.x = joints[i-1].position.x - xSeparation; }
            jointPos.y = track.GetInterpolatedHeightAt(jointPos.x) + yOffset;
            Vector3 normal = track.GetPlaneAt(jointPos.x).normal;
            jointScale.y = scaleY;
            joints[i].up = normal;
            joints[i].position = jointPos;
            // The first joint keeps its scale and only gives its orientation to the bump joint,
            // whose height scale UpdateTrail sets.
            if (i != 0) {
                joints[i].localScale = jointScale;
            }
            if (i == 0) {
                bumpJoint.up = normal;
            }
        }
    }

    void LateUpdate() {
        Level level = GameSystem.instance.level;
        if (level != null) {
            TrackMesh track = level.track;

            Color32 dustColor = track.GetLightColorAt(rearContactPoint.x);
            // Only the rear contact's light colour is used, for both wheels; alpha 0.5 becomes
            // byte 127 because the cast truncates.
            dustColor.a = (byte) (dustAlpha * 255.0f);
            dustMaterial.SetColor(colorProperty, dustColor);

            UpdateJoints(rearJoints, rearBumpJoint, rearContactPoint, 0.1f, 1.2f);
            UpdateJoints(frontJoints, frontBumpJoint, frontContactPoint, 0.05f, 0.7f);
        }
    }
}
