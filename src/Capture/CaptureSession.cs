/*
 * Records one capture. For every bone, each sample stores its world position relative to an origin
 * point and yaw, divided by the avatar's scale, and its rotation with the origin yaw removed.
 * Capture samples all bones at once and passes the positions through RagdollRootFix before
 * appending them. RepeatLastFrame pads extra samples when one Unity frame spans several steps, and
 * RefreshSoftBones, run from the render hook, later overwrites the non-humanoid bones of those
 * samples. ToClip packages the skeleton's names, parents and rest poses together with the sample
 * list for saving.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BONECAP.Capture
{
    /// <summary>One capture: the skeleton plus the raw per-frame bone samples,
    /// relative to the origin and scaled by the avatar's size.</summary>
    internal sealed class CaptureSession
    {
        // Per bone per frame: position xyz and rotation xyzw, relative to the origin.
        public const int Stride = 7;
        /// <summary>
        /// Flat sample list, frame by frame, then bone by bone within a frame: bone b of frame f
        /// starts at (f * BoneCount + b) * Stride.
        /// </summary>
        private readonly List<float> data = new List<float>();
        public readonly AvatarSkeleton skeleton;
        public readonly float frameRate;
        public readonly string originMode;
        public readonly Vector3 originPosition;
        public readonly Quaternion originRotation;
        public readonly bool fingerPhysics;
        public readonly System.DateTime started = System.DateTime.Now;
        /// <summary>
        /// Cached so each sample costs a multiply rather than an inverse.
        /// </summary>
        private readonly Quaternion inverseOrigin;
        /// <summary>
        /// Cached so each sample costs a multiply rather than a divide.
        /// </summary>
        private readonly float inverseScale;
        /// <summary>
        /// Bone transforms in skeleton order, read every sample; a destroyed one ends the capture.
        /// </summary>
        private readonly Transform[] transforms;
        /// <summary>
        /// Scratch positions for one frame, reused so RagdollRootFix sees every bone before any is
        /// appended.
        /// </summary>
        private readonly Vector3[] framePositions;
        private readonly RagdollRootFix ragdollFix;
        private readonly int[] softBones;
        /// <summary>
        /// Time.frameCount of the last Capture, or -1 once RefreshSoftBones has handled it.
        /// </summary>
        private int capturedOnFrame = -1;
        /// <summary>
        /// Samples appended during capturedOnFrame: the capture plus its repeats.
        /// </summary>
        private int framesThisUpdate;

        public int FrameCount { get; private set; }
        public bool RagdollActive => ragdollFix.Active;
        public int BoneCount => transforms.Length;
        public List<float> Data => data;

        public CaptureSession(AvatarSkeleton skeleton, float frameRate, string originMode,
            Vector3 originPosition, Quaternion originRotation, bool fingerPhysics)
        {
            this.skeleton = skeleton;
            this.frameRate = frameRate;
            this.originMode = originMode;
            this.originPosition = originPosition;
            this.originRotation = originRotation;
            this.fingerPhysics = fingerPhysics;
            inverseOrigin = Quaternion.Inverse(originRotation);
            inverseScale = 1f / skeleton.scale;
            transforms = new Transform[skeleton.bones.Count];
            for (int i = 0; i < transforms.Length; i++) transforms[i] = skeleton.bones[i].transform;
            // Reserves room for about 30 seconds; 50 bones at 60 FPS reserve 50 * 7 * 60 * 30 =
            // 630,000 floats.
            data.Capacity = transforms.Length * Stride * Mathf.CeilToInt(frameRate) * 30;
            framePositions = new Vector3[transforms.Length];
            ragdollFix = new RagdollRootFix(skeleton, frameRate);
            softBones = FindSoftBones(skeleton);
            Main.DebugLog($"Soft bones refreshed at end of frame: {softBones.Length}.");
        }

        /// <summary>Bones that are neither humanoid nor above a humanoid bone:
        /// tails, hair and other extras.</summary>
        internal static int[] FindSoftBones(AvatarSkeleton skeleton)
        {
            // Each humanoid bone marks itself and all its ancestors, and anything left unmarked is
            // soft. For Hips with a child Tail that has a child TailTip, both tail bones are soft
            // and Hips isn't.
            int count = skeleton.bones.Count;
            bool[] hasHumanoidDescendant = new bool[count];
            for (int i = 0; i < count; i++)
            {
                if (skeleton.bones[i].human.Length == 0) continue;
                // A parent of -1 ends the walk at the top bone.
                for (int ancestor = i; ancestor >= 0; ancestor = skeleton.bones[ancestor].parent)
                    hasHumanoidDescendant[ancestor] = true;
            }
            List<int> soft = new List<int>();
            for (int i = 0; i < count; i++)
            {
                if (!hasHumanoidDescendant[i]) soft.Add(i);
            }
            return soft.ToArray();
        }

        /// <summary>Records this frame's bone positions and rotations relative
        /// to the origin. Returns false if a bone is gone.</summary>
        public bool Capture()
        {
            // Every transform is checked before anything is appended, so a missing bone leaves no
            // partial frame.
            for (int i = 0; i < transforms.Length; i++)
            {
                Transform t = transforms[i];
                if (t == null) return false;
                // With scale 2, a bone 1 unit ahead of the origin along its yaw records z = 0.5.
                framePositions[i] = inverseOrigin * (t.position - originPosition) * inverseScale;
            }
            // BeginFrame needs every bone's position to find the body's lowest point before any
            // root-chain bone is adjusted.
            ragdollFix.BeginFrame(framePositions);
            for (int i = 0; i < transforms.Length; i++)
            {
                Vector3 position = framePositions[i];
                // Rotations only have the origin yaw removed; they are not scaled.
                Quaternion rotation = inverseOrigin * transforms[i].rotation;
                if (ragdollFix.IsRoot(i)) ragdollFix.Apply(i, ref position);
                data.Add(position.x); data.Add(position.y); data.Add(position.z);
                data.Add(rotation.x); data.Add(rotation.y); data.Add(rotation.z); data.Add(rotation.w);
            }
            FrameCount++;
            // Marks this sample as one RefreshSoftBones may rewrite later in the same Unity frame.
            capturedOnFrame = Time.frameCount;
            framesThisUpdate = 1;
            return true;
        }

        /// <summary>Appends a copy of the last frame.</summary>
        public void RepeatLastFrame()
        {
            // There is nothing to copy before the first capture.
            if (FrameCount == 0) return;
            int stride = transforms.Length * Stride;
            data.AddRange(data.GetRange(data.Count - stride, stride));
            FrameCount++;
            // Only repeats in the same Unity frame as the capture are counted among the samples
            // RefreshSoftBones rewrites.
            if (capturedOnFrame == Time.frameCount) framesThisUpdate++;
        }

        /// <summary>Rewrites the soft bone samples of the frames recorded this
        /// frame, repeats included, with the bones' current pose.</summary>
        public void RefreshSoftBones()
        {
            // Acts at most once per capture, and only in the Unity frame the capture was taken; a
            // frame with no capture changes nothing.
            if (capturedOnFrame != Time.frameCount) return;
            if (softBones.Length == 0) return;
            int stride = transforms.Length * Stride;
            foreach (int i in softBones)
            {
                Transform t = transforms[i];
                if (t == null) continue;
                Vector3 position = inverseOrigin * (t.position - originPosition) * inverseScale;
                Quaternion rotation = inverseOrigin * t.rotation;
                for (int copy = 0; copy < framesThisUpdate; copy++)
                {
                    // Counted back from the end of the list. With 10 bones (stride 70) and two
                    // samples this frame, bone 3 is written at Count - 70 + 21 and at Count - 140
                    // + 21.
                    int at = data.Count - (copy + 1) * stride + i * Stride;
                    data[at] = position.x; data[at + 1] = position.y; data[at + 2] = position.z;
                    data[at + 3] = rotation.x; data[at + 4] = rotation.y;
                    data[at + 5] = rotation.z; data[at + 6] = rotation.w;
                }
            }
            capturedOnFrame = -1;
        }

        /// <summary>
        /// frames refers to the session's own list, so samples added afterward would appear in the
        /// clip; StopRecording clears recording before calling this. rest uses one frame's
        /// seven-float layout, but in avatar root space rather than relative to the origin.
        /// </summary>
        public Export.MotionClip ToClip()
        {
            int n = skeleton.bones.Count;
            Export.MotionClip clip = new Export.MotionClip
            {
                avatarName = skeleton.avatarName,
                barcode = skeleton.barcode,
                originMode = originMode,
                frameRate = frameRate,
                scale = skeleton.scale,
                fingerPhysics = fingerPhysics,
                hipsIndex = skeleton.HipsIndex,
                names = new string[n],
                human = new string[n],
                parents = new int[n],
                bindPose = new bool[n],
                rest = new float[n * Stride],
                frames = data,
                frameCount = FrameCount
            };
            for (int i = 0; i < n; i++)
            {
                CapturedBone bone = skeleton.bones[i];
                clip.names[i] = bone.name;
                clip.human[i] = bone.human;
                clip.parents[i] = bone.parent;
                clip.bindPose[i] = bone.bindPose;
                int o = i * Stride;
                clip.rest[o] = bone.restPosition.x;
                clip.rest[o + 1] = bone.restPosition.y;
                clip.rest[o + 2] = bone.restPosition.z;
                clip.rest[o + 3] = bone.restRotation.x;
                clip.rest[o + 4] = bone.restRotation.y;
                clip.rest[o + 5] = bone.restRotation.z;
                clip.rest[o + 6] = bone.restRotation.w;
            }
            return clip;
        }

        /// <summary>Keeps only the yaw of a rotation.</summary>
        public static Quaternion Flatten(Quaternion rotation)
        {
            // Projects the forward axis onto the ground plane and rebuilds a yaw-only rotation;
            // facing straight up or down leaves no heading and gives identity. A forward of (0.87,
            // -0.5, 0), pitched down while facing +X, becomes a pure turn to +X.
            Vector3 normal = rotation * Vector3.forward;
            normal.y = 0f;
            if (normal.sqrMagnitude < 1e-6f) return Quaternion.identity;
            return Quaternion.LookRotation(normal.normalized, Vector3.up);
        }
    }
}
