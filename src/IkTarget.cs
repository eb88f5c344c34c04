/*
 * Each frame copies the IK target's position onto this object, and its aim target's rotation when
 * enabled.
 */
using UnityEngine;
public class IkTarget : MonoBehaviour
{
    public Transform ikTarget;
    public Transform ikAimTarget;
    public bool copyAimTargetRotation;

    void Update()
    {
        transform.position = ikTarget.position;

        if(copyAimTargetRotation)
        {
            transform.rotation = ikAimTarget.rotation;
        }
    }
}
