/*
 * Adjusts the bones above the hips while the player is ragdolled. The constructor marks every
 * ancestor bone of the hips as the root chain. Each frame, BeginFrame finds the lowest bone
 * outside the chain and, while not ragdolled, tracks each chain bone's height above it; while
 * ragdolled, Apply pins chain bones at that height. When the ragdoll ends, Apply adds a shrinking
 * correction that carries the chain from its held height back to the live one. BeginFrame must run
 * before Apply each frame, because Apply reads the bottom it computed.
 */
using UnityEngine;

namespace BONECAP.Capture
{
    /// <summary>While the player is ragdolled, holds the bones above the hips
    /// at their last height above the body's lowest point, and blends them
    /// back once the ragdoll ends.</summary>
    internal sealed class RagdollRootFix
    {
        private readonly bool[] rootChain;
        /// <summary>
        /// Stays -1 when the hips have no parent bone, which turns the fix off.
        /// </summary>
        private readonly int topIndex = -1;
        private readonly int hipsIndex;
        /// <summary>
        /// Height of each chain bone above the bottom, refreshed on every frame without ragdoll and
        /// frozen while ragdolled.
        /// </summary>
        private readonly float[] heldOffset;
        private readonly float[] lastHeight;
        private readonly float[] exitCorrection;
        private readonly float blendStep;
        private readonly bool ragdollPlayerOn;
        public bool Active { get; private set; }
        private float bottom;
        private float exitBlend;
        public bool HasRootChain => topIndex >= 0;

        public RagdollRootFix(AvatarSkeleton skeleton, float frameRate)
        {
            int n = skeleton.bones.Count;
            hipsIndex = skeleton.HipsIndex;
            rootChain = new bool[n];
            heldOffset = new float[n];
            lastHeight = new float[n];
            exitCorrection = new float[n];
            // A quarter second to blend back over, so no bone snaps.
            blendStep = 1f / Mathf.Max(frameRate * 0.25f, 1f);
            // Walks from the hips' parent up to the top bone, so the hips themselves are not in
            // the chain. With no Hips bone, HipsIndex is 0, whose parent is -1, so the chain is
            // empty.
            for (int i = skeleton.bones[hipsIndex].parent; i >= 0; i = skeleton.bones[i].parent)
            {
                rootChain[i] = true;
                topIndex = i;
            }
            ragdollPlayerOn = RagdollPlayerFix.Enabled();
            RagdollPlayerFix.LogStatus();
        }

        public bool IsRoot(int index) => rootChain[index];

        public void BeginFrame(Vector3[] positions)
        {
            // With no chain or the ragdoll fix off, Active stays false and Apply only records
            // heights.
            if (!HasRootChain || !ragdollPlayerOn) return;
            bottom = float.MaxValue;
            for (int i = 0; i < positions.Length; i++)
            {
                // Chain bones are left out, so the bottom comes from the rest of the body.
                if (!rootChain[i] && positions[i].y < bottom) bottom = positions[i].y;
            }
            bool wasActive = Active;
            Active = ragdollPlayerOn && RagdollPlayerFix.Ragdolled();
            if (wasActive && !Active)
            {
                // Exiting: blend away from the held height rather than
                // snapping back.
                exitBlend = 1f;
                for (int i = 0; i < rootChain.Length; i++)
                {
                    // The gap from the last height written to the live height: held at 1.0 with a
                    // live height of 0.95 gives 0.05, added in full now and shrinking by blendStep
                    // on each later frame.
                    if (rootChain[i]) exitCorrection[i] = lastHeight[i] - positions[i].y;
                }
            }
            else if (exitBlend > 0f)
            {
                exitBlend = Mathf.Max(exitBlend - blendStep, 0f);
            }
            if (!Active)
            {
                for (int i = 0; i < rootChain.Length; i++)
                {
                    if (rootChain[i]) heldOffset[i] = positions[i].y - bottom;
                }
            }
            if (Active != wasActive) Main.DebugLog(Active
                ? "Ragdoll engaged, root bones riding the bottom of the body."
                : "Ragdoll disengaged, root bones back to live tracking.");
        }

        public void Apply(int index, ref Vector3 position)
        {
            if (Active)
            {
                // With a bottom of 0.1 and an offset of 0.9, the bone sits at 1.0 whatever its
                // live height.
                position.y = bottom + heldOffset[index];
                exitBlend = 0f;
            }
            else if (exitBlend > 0f)
            {
                position.y += exitCorrection[index] * exitBlend;
            }
            // Stored for the exit correction when the ragdoll ends.
            lastHeight[index] = position.y;
        }
    }
}
