/*
 * Builds the list of bones to record from the player's avatar, and caches the level's
 * PlayerMarker. Build gathers transforms from three sources: the bone array of each usable skinned
 * mesh, each humanoid slot of the avatar's Animator, and every joint between those and the avatar
 * root. A bone's rest matrix comes from the first bindpose seen for it. Collect then walks the
 * root's hierarchy depth first, so every bone follows its parent and stores that parent's list
 * index, a unique name and a rest position and rotation in avatar root space. The private
 * rest-matrix list and name set are working state for one Build and are emptied at its end.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.SceneStreaming;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace BONECAP.Capture
{
    /// <summary>
    /// The avatar's bones: the transforms the skinned meshes are weighted to,
    /// plus the Animator humanoid set, plus the joints between those and the
    /// avatar root, collected in hierarchy order.
    /// </summary>
    internal sealed class AvatarSkeleton
    {
        public Avatar avatar;
        public Transform root;
        public string avatarName = "Avatar";
        public string barcode = "";
        /// <summary>
        /// Counts only renderers that had a mesh, a bone array and bindposes; the others are
        /// skipped in Build and not counted.
        /// </summary>
        public int skinnedRenderers;
        /// <summary>Bones with a mesh bindpose. The rest are derived from their local transform.</summary>
        public int boundBones;
        /// <summary>The avatar root's world scale on Y.</summary>
        public float scale = 1f;
        public readonly List<CapturedBone> bones = new List<CapturedBone>();

        // Rest matrix per bone in avatar root space, indexed alongside bones.
        // Parents always precede their children in this list.
        private readonly List<Matrix4x4> restMatrices = new List<Matrix4x4>();
        /// <summary>
        /// Names already given out by UniqueName during one Build.
        /// </summary>
        private readonly HashSet<string> usedNames = new HashSet<string>();

        /// <summary>
        /// False when Build found no bone under the root, for example an avatar with no skinned
        /// mesh and no humanoid Animator.
        /// </summary>
        public bool IsValid => avatar != null && root != null && bones.Count > 0;

        /// <summary>
        /// Linear search for the bone tagged with the Hips slot. With no hips it falls back to 0,
        /// the first bone Collect added, whose parent is always -1.
        /// </summary>
        public int HipsIndex
        {
            get
            {
                for (int i = 0; i < bones.Count; i++)
                {
                    if (bones[i].human == "Hips") return i;
                }
                return 0;
            }
        }

        public static AvatarSkeleton Build(RigManager rig)
        {
            // Returns null rather than an empty skeleton, so Main.BuildSkeleton can treat null as
            // failure.
            if (rig == null || rig.avatar == null)
            {
                Main.DebugLog("AvatarSkeleton: RigManager or avatar is null.");
                return null;
            }

            Avatar avatar = rig.avatar;
            // The scale is clamped to at least 0.0001 because CaptureSession divides by it. A
            // mirrored Y scale of -1 gives 1.
            AvatarSkeleton skeleton = new AvatarSkeleton
            {
                avatar = avatar,
                root = avatar.transform,
                avatarName = AvatarName(rig, avatar),
                barcode = AvatarBarcode(rig),
                scale = Mathf.Max(Mathf.Abs(avatar.transform.lossyScale.y), 0.0001f)
            };
            // The root is compared by instance ID throughout, both to keep bones inside this
            // avatar and to end the parent walks.
            int rootId = skeleton.root.GetInstanceID();
            // Read once, so every rest matrix uses the root's placement at build time.
            Matrix4x4 worldToModel = skeleton.root.worldToLocalMatrix;

            // Mesh bones first. The first skinned renderer a bone is seen in
            // defines its bindpose, so bones shared between meshes agree.
            Dictionary<int, Transform> bonesToCapture = new Dictionary<int, Transform>();
            Dictionary<int, Matrix4x4> boneBindPoses = new Dictionary<int, Matrix4x4>();
            Dictionary<int, string> boneHumanNames = new Dictionary<int, string>();

            // Inactive children are included, so hidden meshes still add their bones.
            foreach (SkinnedMeshRenderer renderer in avatar.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (renderer == null) continue;
                Mesh mesh = renderer.sharedMesh;
                if (mesh == null) continue;
                Il2CppReferenceArray<Transform> meshBones = renderer.bones;
                Il2CppStructArray<Matrix4x4> bindPoses = mesh.bindposes;
                if (meshBones == null || bindPoses == null) continue;
                skeleton.skinnedRenderers++;

                // The inverse bindpose is the bone's rest in mesh space; the
                // renderer's placement carries it into avatar root space.
                Matrix4x4 meshToModel = worldToModel * renderer.transform.localToWorldMatrix;
                // The two arrays can differ in length; only indices present in both are read, so
                // 40 bones against 38 bindposes reads 38.
                int count = Math.Min(meshBones.Length, bindPoses.Length);
                for (int i = 0; i < count; i++)
                {
                    Transform bone = meshBones[i];
                    // Bones outside the avatar root are skipped.
                    if (bone == null || !IsUnder(bone, rootId)) continue;
                    int id = bone.GetInstanceID();
                    bonesToCapture[id] = bone;
                    // A later renderer still marks the bone for capture but never replaces its
                    // first rest matrix.
                    if (!boneBindPoses.ContainsKey(id))
                    {
                        boneBindPoses[id] = meshToModel * bindPoses[i].inverse;
                    }
                }
            }

            // Then every humanoid bone, named after its HumanBodyBones slot.
            Animator animator = avatar.animator;
            if (animator != null)
            {
                int slot = 0;
                // Asks for every slot from 0 up to, but not including, LastBone. Slots with no
                // mapped transform give null and are skipped.
                while (slot < (int)HumanBodyBones.LastBone)
                {
                    Transform bone = null;
                    try
                    {
                        bone = animator.GetBoneTransform((HumanBodyBones)slot);
                    }
                    catch { }
                    if (bone != null && IsUnder(bone, rootId))
                    {
                        int id = bone.GetInstanceID();
                        bonesToCapture[id] = bone;
                        // If one transform fills two slots, the later slot's name is kept.
                        boneHumanNames[id] = ((HumanBodyBones)slot).ToString();
                    }
                    slot++;
                }
            }

            // Pull in any joint between a captured bone and the avatar root.
            List<Transform> currentBones = new List<Transform>(bonesToCapture.Values);
            // Walks a snapshot of the values, because adding to the dictionary while enumerating
            // it would throw.
            for (int i = 0; i < currentBones.Count; i++)
            {
                Transform parent = currentBones[i].parent;
                // Stops at the root, so the root itself is never added. After this loop, every
                // ancestor of a captured bone up to the root is captured too.
                while (parent != null && parent.GetInstanceID() != rootId)
                {
                    bonesToCapture[parent.GetInstanceID()] = parent;
                    parent = parent.parent;
                }
            }

            // Collect starts at the root's children, so the root never becomes a bone.
            skeleton.Collect(skeleton.root, -1, worldToModel, bonesToCapture, boneBindPoses, boneHumanNames);
            // Once each CapturedBone holds its rest, the working lists are no longer needed.
            skeleton.restMatrices.Clear();
            skeleton.usedNames.Clear();
            Main.DebugLog($"AvatarSkeleton built. Avatar={skeleton.avatarName}, Bones={skeleton.bones.Count}, Bindposed={skeleton.boundBones}, Renderers={skeleton.skinnedRenderers}, Scale={skeleton.scale:F4}.");
            return skeleton;
        }

        /// <summary>
        /// Depth-first walk in child order. Each bone's index is its place in bones, and its
        /// children are visited with that index, so parents always come before their children.
        /// </summary>
        private void Collect(Transform parentTransform, int parentIndex, Matrix4x4 worldToModel,
            Dictionary<int, Transform> bonesToCapture, Dictionary<int, Matrix4x4> boneBindPoses,
            Dictionary<int, string> boneHumanNames)
        {
            for (int i = 0; i < parentTransform.childCount; i++)
            {
                Transform child = parentTransform.GetChild(i);
                int childId = child.GetInstanceID();

                // Transforms that aren't captured pass their parent index
                // through to their children.
                if (!bonesToCapture.ContainsKey(childId))
                {
                    Collect(child, parentIndex, worldToModel, bonesToCapture, boneBindPoses, boneHumanNames);
                    continue;
                }

                Matrix4x4 rest;
                bool bindPosed = boneBindPoses.TryGetValue(childId, out rest);
                if (!bindPosed)
                {
                    // Not referenced by any mesh: the rest comes from the
                    // parent's rest and its own local transform.
                    Matrix4x4 parentRest = parentIndex >= 0
                        ? restMatrices[parentIndex]
                        : worldToModel * child.parent.localToWorldMatrix;
                    // The parent's rest may come from a bindpose, so a derived bone sits relative
                    // to its parent's bind rest by its own current local position, rotation and
                    // scale. With no captured parent, the parent transform's current placement in
                    // root space is used instead.
                    rest = parentRest * Matrix4x4.TRS(child.localPosition, child.localRotation, child.localScale);
                }

                string humanName;
                // Bones with no humanoid slot leave humanName null and get an empty string below.
                boneHumanNames.TryGetValue(childId, out humanName);

                // restPosition is the matrix's translation column; restRotation is built from its
                // axes by MatrixRotation.
                CapturedBone bone = new CapturedBone
                {
                    transform = child,
                    name = UniqueName(child.name),
                    human = humanName ?? "",
                    parent = parentIndex,
                    bindPose = bindPosed,
                    restPosition = new Vector3(rest.m03, rest.m13, rest.m23),
                    restRotation = MatrixRotation(rest)
                };
                if (bindPosed) boundBones++;

                bones.Add(bone);
                // Keeps restMatrices index-aligned with bones, so a child can read its parent's
                // rest.
                restMatrices.Add(rest);
                Collect(child, bones.Count - 1, worldToModel, bonesToCapture, boneBindPoses, boneHumanNames);
            }
        }

        /// <summary>
        /// Appends _2, _3 and so on until the name is unused. Three bones named Bone become Bone,
        /// Bone_2 and Bone_3; if a bone already named Bone_2 came first, the second Bone becomes
        /// Bone_3.
        /// </summary>
        private string UniqueName(string name)
        {
            string unique = name;
            int suffix = 2;
            while (!usedNames.Add(unique))
            {
                unique = $"{name}_{suffix++}";
            }
            return unique;
        }

        private static bool IsUnder(Transform transform, int rootId)
        {
            // Starts from the transform itself, so the root counts as under itself.
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (t.GetInstanceID() == rootId) return true;
            }
            return false;
        }

        internal static Quaternion MatrixRotation(Matrix4x4 m)
        {
            // Takes the matrix's third and second columns as forward and up. LookRotation ignores
            // their length, so scale doesn't change the result, but a near-zero column returns
            // identity.
            Vector3 forward = new Vector3(m.m02, m.m12, m.m22);
            Vector3 up = new Vector3(m.m01, m.m11, m.m21);
            if (forward.sqrMagnitude < 1e-12f || up.sqrMagnitude < 1e-12f) return Quaternion.identity;
            return Quaternion.LookRotation(forward, up);
        }

        // The avatar's crate title, falling back to the avatar object's name
        // without the clone suffix.
        private static string AvatarName(RigManager rig, Avatar avatar)
        {
            // Any exception while reading the crate falls through to the object name, so an object
            // named Foo(Clone) gives Foo.
            try
            {
                AvatarCrate crate = rig.AvatarCrate?.Crate;
                if (crate != null && !string.IsNullOrWhiteSpace(crate.Title)) return crate.Title;
            }
            catch { }
            return avatar.gameObject.name.Replace("(Clone)", "").Trim();
        }

        private static string AvatarBarcode(RigManager rig)
        {
            // Empty when there is no crate or barcode, or when reading them throws.
            try { return rig.AvatarCrate?.Barcode?.ID ?? ""; }
            catch { return ""; }
        }
    }

    /// <summary>Caches the scene's PlayerMarker when it wakes.</summary>
    [HarmonyPatch(typeof(PlayerMarker))]
    internal static class PlayerMarkerPatches
    {
        /// <summary>
        /// Holds whichever PlayerMarker woke last, until Main calls Clear on scene unload.
        /// </summary>
        public static PlayerMarker Instance { get; private set; }

        [HarmonyPatch(nameof(PlayerMarker.Awake))]
        [HarmonyPostfix]
        public static void AwakePostfix(PlayerMarker __instance)
        {
            Instance = __instance;
            Main.DebugLog("PlayerMarker component cached from Awake: " + __instance.gameObject.name + ".");
        }

        public static void Clear()
        {
            Instance = null;
        }
    }
}
