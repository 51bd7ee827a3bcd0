using UnityEngine;

namespace BONECAP.Capture
{
    /// <summary>One bone of an AvatarSkeleton, with its rest in avatar root space.</summary>
    internal sealed class CapturedBone
    {
        public Transform transform;
        /// <summary>The transform's name, made unique within the skeleton.</summary>
        public string name;
        /// <summary>The HumanBodyBones slot name, or empty.</summary>
        public string human;
        /// <summary>Index of the parent bone, or -1.</summary>
        public int parent;
        /// <summary>True when the rest comes from a mesh bindpose.</summary>
        public bool bindPose;
        public Vector3 restPosition;
        public Quaternion restRotation;
    }
}
