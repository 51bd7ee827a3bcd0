// Stand-in for the game's side, which can't run here: MelonLoader's loading of a mod and its game
// loop, and BONELAB's levels, head subtitle and player rig, whose humanoid avatar walks, swings an
// arm, sways its hair and, while ragdolled, drops to the floor. Not the game.
using System;
using System.Linq;
using System.Reflection;
using BoneLib;
using HarmonyLib;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.SceneStreaming;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using Avatar = Il2CppSLZ.VRMK.Avatar;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class Game
    {
        /// <summary>
        /// The avatar's bones: name, parent index, local position, humanoid slot (LastBone for none).
        /// All but "root" are weighted in the mesh; "twist" stands twice.
        /// </summary>
        private static readonly (string name, int parent, Vector3 at, HumanBodyBones human)[] Skeleton =
        {
            ("root", -1, new Vector3(0f, 0f, 0f), HumanBodyBones.LastBone),
            ("hip", 0, new Vector3(0f, 1f, 0f), HumanBodyBones.Hips),
            ("spine", 1, new Vector3(0f, 0.15f, 0f), HumanBodyBones.Spine),
            ("chest", 2, new Vector3(0f, 0.2f, 0f), HumanBodyBones.Chest),
            ("head", 3, new Vector3(0f, 0.3f, 0f), HumanBodyBones.Head),
            ("hair", 4, new Vector3(0f, 0.15f, -0.1f), HumanBodyBones.LastBone),
            ("upperarm.L", 3, new Vector3(-0.2f, 0.15f, 0f), HumanBodyBones.LeftUpperArm),
            ("hand.L", 6, new Vector3(-0.5f, 0f, 0f), HumanBodyBones.LeftHand),
            ("twist", 6, new Vector3(-0.25f, 0f, 0f), HumanBodyBones.LastBone),
            ("upperarm.R", 3, new Vector3(0.2f, 0.15f, 0f), HumanBodyBones.RightUpperArm),
            ("hand.R", 9, new Vector3(0.5f, 0f, 0f), HumanBodyBones.RightHand),
            ("twist", 9, new Vector3(0.25f, 0f, 0f), HumanBodyBones.LastBone),
            ("thigh.L", 1, new Vector3(-0.1f, -0.05f, 0f), HumanBodyBones.LeftUpperLeg),
            ("foot.L", 12, new Vector3(0f, -0.9f, 0f), HumanBodyBones.LeftFoot),
            ("thigh.R", 1, new Vector3(0.1f, -0.05f, 0f), HumanBodyBones.RightUpperLeg),
            ("foot.R", 14, new Vector3(0f, -0.9f, 0f), HumanBodyBones.RightFoot),
        };

        private static readonly Camera camera = new GameObject("Camera").AddComponent<Camera>();
        private static PlayerMarker marker;
        private static int level;
        private static float spawnTime;

        /// <summary>Loads a mod assembly's melon as MelonLoader does.</summary>
        public static MelonMod LoadMod(Assembly assembly)
        {
            MelonInfoAttribute info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            MelonMod melon = (MelonMod)Activator.CreateInstance(info.SystemType, true);
            melon.Info = info;
            new Harmony(info.Name).PatchAll(assembly);
            melon.Register();
            melon.OnInitializeMelon();
            return melon;
        }

        /// <summary>Loads an empty melon under a name, as another mod (RagdollPlayer, PhysicsFingers).</summary>
        public static MelonBase LoadMod(string name)
        {
            MelonBase melon = new OtherMod { Info = new MelonInfoAttribute(typeof(OtherMod), name, "1.0.0", "StandIn") };
            melon.Register();
            return melon;
        }

        private sealed class OtherMod : MelonMod { }

        /// <summary>Unloads the level, if any: its PlayerMarker goes and every melon hears of it.</summary>
        public static void UnloadLevel()
        {
            if (marker == null) return;
            Object.Destroy(marker.gameObject);
            foreach (MelonBase melon in MelonBase.RegisteredMelons.ToArray()) melon.OnSceneWasUnloaded(level, "Level " + level);
        }

        /// <summary>Loads a level whose PlayerMarker stands at (x, 0, z), turned by yaw, and spawns the player there.</summary>
        public static void LoadLevel(float x, float z, float yaw = 0f)
        {
            UnloadLevel();
            level++;
            marker = new GameObject("PlayerMarker").AddComponent<PlayerMarker>();
            marker.transform.position = new Vector3(x, 0f, z);
            marker.transform.rotation = Quaternion.AngleAxis(yaw, Vector3.up);
            marker.Awake();
            if (TutorialRig.Instance == null)
            {
                TutorialRig.Instance = new GameObject("TutorialRig").AddComponent<TutorialRig>();
                HeadTitles titles = TutorialRig.Instance.headTitles = new GameObject("HeadTitles").AddComponent<HeadTitles>();
                titles.headFollower = new GameObject("HeadFollower").transform;
                titles.headFollower.gameObject.SetActive(false);
                titles.text_SubTitle = titles.gameObject.AddComponent<TMP_Text>();
            }
            if (Player.RigManager != null) Object.Destroy(Player.RigManager.gameObject);
            RigManager rig = new GameObject("[RigManager (Blank)]").AddComponent<RigManager>();
            rig.transform.position = marker.transform.position;
            rig.transform.rotation = marker.transform.rotation;
            rig.physicsRig = new GameObject("PhysicsRig").AddComponent<PhysicsRig>();
            rig.physicsRig.transform.Attach(rig.transform);
            Player.RigManager = rig;
            spawnTime = Time.time;
            SwapAvatar();
        }

        /// <summary>Puts a new avatar on the player rig; the old one's bones are destroyed.</summary>
        public static void SwapAvatar()
        {
            RigManager rig = Player.RigManager;
            if (rig.avatar != null) Object.Destroy(rig.avatar.gameObject);
            Avatar avatar = rig.avatar = new GameObject("StandInAvatar(Clone)").AddComponent<Avatar>();
            avatar.transform.Attach(rig.transform);
            avatar.animator = avatar.gameObject.AddComponent<Animator>();
            rig.AvatarCrate = new AvatarCrateReference
            {
                Crate = new AvatarCrate { Title = "Stand-in Avatar" },
                Barcode = new Barcode { ID = "StandIn.Avatar" }
            };
            Transform[] bones = new Transform[Skeleton.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                bones[i] = new GameObject(Skeleton[i].name).transform;
                bones[i].Attach(i == 0 ? avatar.transform : bones[Skeleton[i].parent]);
                bones[i].localPosition = Skeleton[i].at;
                if (Skeleton[i].human != HumanBodyBones.LastBone) avatar.animator.humanBones[Skeleton[i].human] = bones[i];
            }
            SkinnedMeshRenderer body = new GameObject("Body").AddComponent<SkinnedMeshRenderer>();
            body.transform.Attach(avatar.transform);
            body.bones = bones.Skip(1).ToArray();
            body.sharedMesh = new Mesh
            {
                bindposes = bones.Skip(1).Select(b => b.worldToLocalMatrix * body.transform.localToWorldMatrix).ToArray()
            };
        }

        /// <summary>The first of the player avatar's transforms with that name.</summary>
        public static Transform Bone(string name) =>
            Player.RigManager.avatar.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

        /// <summary>
        /// One frame: time advances (game time scaled by timeScale), the player moves, the
        /// coroutines and the melons' late updates run, the hair settles, then the camera renders.
        /// </summary>
        public static void Frame(float deltaTime)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.time += Time.deltaTime;
            RigManager rig = Player.RigManager;
            bool alive = rig != null && rig.avatar != null;
            if (alive)
            {
                float t = Time.time - spawnTime;
                rig.transform.position = marker.transform.position + rig.transform.rotation * Vector3.forward * t;
                Bone("upperarm.L").localRotation = Quaternion.AngleAxis(30f * Mathf.Sin(t * 6f), Vector3.right);
                Transform hips = Bone("hip");
                bool down = rig.physicsRig.torso.shutdown || !rig.physicsRig.ballLocoEnabled;
                hips.localRotation = down ? Quaternion.AngleAxis(-90f, Vector3.right) : Quaternion.identity;
                hips.localPosition = new Vector3(0f, down ? Mathf.Max(hips.localPosition.y - 3f * Time.deltaTime, 0.15f) : 1f, 0f);
            }
            MelonCoroutines.Step();
            foreach (MelonBase melon in MelonBase.RegisteredMelons.ToArray()) melon.OnLateUpdate();
            if (alive) Bone("hair").localRotation = Quaternion.AngleAxis(20f * Mathf.Sin(Time.time * 9f), Vector3.forward);
            RenderPipelineManager.beginCameraRendering?.Invoke(default, camera);
        }

        /// <summary>Runs the game for a time at a frame rate.</summary>
        public static void Play(float seconds, float fps = 90f)
        {
            for (int i = (int)Math.Round(seconds * fps); i > 0; i--) Frame(1f / fps);
        }
    }
}
