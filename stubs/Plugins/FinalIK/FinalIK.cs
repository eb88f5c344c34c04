// Stand-in for Final IK (namespace RootMotion.FinalIK): plain replacement that keeps the solver weights and solves nothing; not the library's code.
using System;
using UnityEngine;

namespace RootMotion.FinalIK
{
    [Serializable]
    public class IKSolverLimb
    {
        public float IKPositionWeight = 1f;
        public float IKRotationWeight = 1f;
        public float bendModifierWeight = 1f;
    }

    public class LimbIK : MonoBehaviour
    {
        public IKSolverLimb solver = new IKSolverLimb();
    }

    public class IKExecutionOrder : MonoBehaviour
    {
    }
}
