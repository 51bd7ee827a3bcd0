/*
 * Runs the mod: holds the settings the menu edits, builds the avatar skeleton and drives
 * recording. StartRecording builds the skeleton, fixes an origin and opens a CaptureSession.
 * OnLateUpdate then adds samples at the session's rate, OnFrameRendered (called from the render
 * hook) refreshes soft bones in the same frame, and StopRecording saves the clip. The level's
 * PlayerMarker is cached for use as the origin and dropped when a scene unloads.
 */
using System.IO;
using BONECAP.Capture;
using BONECAP.Export;
using BONECAP.Menu;
using BoneLib;
using BoneLib.Notifications;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

[assembly: MelonInfo(typeof(BONECAP.Main), BONECAP.BuildInfo.Name, BONECAP.BuildInfo.Version, BONECAP.BuildInfo.Author, BONECAP.BuildInfo.DownloadLink)]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]

namespace BONECAP
{
    /// <summary>
    /// Values read by the MelonInfo attribute above.
    /// </summary>
    internal static class BuildInfo
    {
        public const string Name = "BONECAP";
        public const string Description = "BONECAP is a Motion capture CodeMod allowing you to export your avatar's motion into Blender";
        public const string Author = "IxsaVo";
        public const string Company = "IxsaVo.BONECAP";
        public const string Version = "1.6.9";
        public const string DownloadLink = null;
    }
    /// <summary>
    /// Both writes two files per capture; each of the others writes one.
    /// </summary>
    internal enum SaveFormat { Both, BoneCap, Bvh }

    /// <summary>
    /// The mod: records the avatar's bones at the capture rate while Capture Motion runs, and saves
    /// captures and poses under UserData/BoneCap.
    /// </summary>
    internal class Main : MelonMod
    {
        /// <summary>
        /// Set on initialization; the render hook reaches the mod through it.
        /// </summary>
        public static Main Instance { get; private set; }
        public static bool debugMode;
        public static SaveFormat saveFormat = SaveFormat.Both;
        public static string CaptureDirectory => Path.Combine(MelonEnvironment.UserDataDirectory, "BoneCap");
        public static string PoseDirectory => Path.Combine(CaptureDirectory, "Poses");

        public bool recording;
        public AvatarSkeleton skeleton;
        /// <summary>Capture rate for captures started afterward.</summary>
        public int frameRate = 60;
        /// <summary>
        /// When off, or when no marker has woken, the avatar root is the origin.
        /// </summary>
        public bool usePlayerMarker = true;
        /// <summary>On: samples follow game (scaled) time, so slow motion plays back at full speed.</summary>
        public bool slowMoBypass;
        private CaptureSession session;
        /// <summary>Time since the last sample was due.</summary>
        private float elapsed;
        /// <summary>The level's PlayerMarker, cached until the level unloads.</summary>
        private Transform sceneRoot;

        public override void OnInitializeMelon()
        {
            Instance = this;
            BCmenu.Build(this);
        }

        public override void OnSceneWasUnloaded(int buildIndex, string sceneName)
        {
            // Both caches point into the unloaded level; the next marker to wake refills the patch
            // cache.
            PlayerMarkerPatches.Clear();
            sceneRoot = null;
        }

        public static void DebugLog(string message)
        {
            if (debugMode) MelonLogger.Msg("[BoneCap] " + message);
        }

        public static void Send(string title, string message, NotificationType type, float seconds)
        {
            Notifier.Send(new Notification
            {
                Title = title,
                Message = message,
                Type = type,
                PopupLength = seconds,
                ShowTitleOnPopup = true
            });
        }

        public void FrameRateSetting(int fps)
        {
            frameRate = fps;
            Send("BoneCap", $"Capture framerate set to {fps} FPS", NotificationType.Information, 2f);
        }

        public bool BuildSkeleton()
        {
            skeleton = AvatarSkeleton.Build(Player.RigManager);
            return skeleton != null;
        }

        /// <summary>The PlayerMarker of the loaded level, or null when none has woken.</summary>
        public Transform FindSceneRoot()
        {
            // Cached once and refreshed only after an unload clears it.
            if (sceneRoot == null && PlayerMarkerPatches.Instance != null) sceneRoot = PlayerMarkerPatches.Instance.transform;
            DebugLog(sceneRoot == null ? "Scene root not found." : "Scene root: " + sceneRoot.name + ".");
            return sceneRoot;
        }

        /// <summary>
        /// The PlayerMarker's position and yaw when that option is on and a marker is known, else the
        /// avatar root's at this moment.
        /// </summary>
        public void ResolveOrigin(out Vector3 position, out Quaternion rotation, out string mode)
        {
            // Falls back to the avatar root when the option is off or no marker is known, and
            // warns only in the second case. skeleton must already be built.
            Transform origin = usePlayerMarker ? FindSceneRoot() : null;
            mode = "PlayerMarker";
            if (origin == null)
            {
                if (usePlayerMarker) Send("BoneCap", "Scene Root not available", NotificationType.Warning, 2f);
                origin = skeleton.root;
                mode = "Avatar";
            }
            position = origin.position;
            // Only yaw is kept, so a tilted origin doesn't tilt the recording.
            rotation = CaptureSession.Flatten(origin.rotation);
        }

        public void StartRecording()
        {
            if (recording)
            {
                Send("BoneCap", "Already recording", NotificationType.Warning, 2f);
                return;
            }
            // Rebuilt on every start, so a changed avatar is picked up.
            if (!BuildSkeleton())
            {
                Send("Error", "Rig or Avatar Not Found", NotificationType.Error, 3f);
                return;
            }
            ResolveOrigin(out Vector3 position, out Quaternion rotation, out string mode);
            session = new CaptureSession(skeleton, frameRate, mode, position, rotation, FingerPhysicsFix.PhysicsFingers());
            // Starting from zero means the first sample comes once a full step has passed.
            elapsed = 0f;
            // Registration is needed for OnFrameRendered to be called; a second call does nothing.
            RenderCaptureHook.Register();
            recording = true;
            Send("BoneCap", $"Recording at {frameRate} FPS", NotificationType.Success, 2f);
        }

        public void StopRecording()
        {
            if (!recording)
            {
                Send("BoneCap", "Not recording", NotificationType.Warning, 2f);
                return;
            }
            // Cleared before saving, so OnLateUpdate and the render hook stop adding to the
            // session.
            recording = false;
            string path = SaveCapture(session.ToClip(), CaptureDirectory, $"Capture_{session.started:yyyyMMdd_HHmmss}");
            Send("BoneCap", $"Saved {session.FrameCount} frames to {path}", NotificationType.Success, 3f);
        }

        /// <summary>
        /// Adds one sample for each 1/frameRate step due this frame: the first is captured, the
        /// rest repeat it.
        /// </summary>
        public override void OnLateUpdate()
        {
            if (!recording) return;
            // slowMoBypass uses scaled time: with time at half speed, half as many samples are
            // taken per real second, so playback runs at full speed.
            elapsed += slowMoBypass ? Time.deltaTime : Time.unscaledDeltaTime;
            float step = 1f / session.frameRate;
            // At 60 FPS (step 0.0167 s), a 0.05 s frame gives three steps: one capture and two
            // repeats. A 0.01 s frame gives none and carries its time over.
            for (bool first = true; elapsed >= step; first = false)
            {
                elapsed -= step;
                if (!first)
                {
                    session.RepeatLastFrame();
                }
                else if (!session.Capture())
                {
                    MelonLogger.Warning("[BoneCap] A bone is gone (avatar or level changed); the capture stops.");
                    // Saves what was captured so far.
                    StopRecording();
                    return;
                }
            }
        }

        public void OnFrameRendered()
        {
            // Rewrites the soft bones of this frame's samples with their pose at render time.
            session.RefreshSoftBones();
        }

        /// <summary>Writes the files that saveFormat names and returns the last path written.</summary>
        public static string SaveCapture(MotionClip clip, string directory, string name)
        {
            // Creates the folder and any missing parents; an existing folder is left as is.
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, name);
            // Bvh skips this file and BoneCap skips the next. Both writes both files and returns
            // the .bvh path.
            if (saveFormat != SaveFormat.Bvh) ClipWriter.WriteBoneCap(clip, path + ".bonecap");
            if (saveFormat != SaveFormat.BoneCap) ClipWriter.WriteBvh(clip, path + ".bvh");
            return path + (saveFormat == SaveFormat.BoneCap ? ".bonecap" : ".bvh");
        }
    }
}
