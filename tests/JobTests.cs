/*
 * Drives each BoneCap menu job end to end: ModTest.Press walks a BoneMenu path, Game.Play advances
 * time, and the newest saved clip is read back and checked for frame count, origin mode and
 * per-bone samples. The loaded mod is one static instance shared by every test, and ModTest resets
 * only the frame rate and time scale, so tests that flip a setting press it again to put it back.
 * AssertSampled rebuilds a bone's expected sample from its live world transform in the origin's
 * yawed frame.
 */
using System.IO;
using System.Linq;
using BONECAP.Capture;
using BONECAP.Export;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppTMPro;
using Il2CppSLZ.Bonelab;
using MelonLoader;
using StandIn;
using UnityEngine;
using Xunit;

namespace BONECAP.Tests
{
    /// <summary>Each BoneMenu job through the loaded mod, as the game runs it.</summary>
    public class JobTests : ModTest
    {
        [Fact]
        public void Load_BuildsTheMenuAndPatchesPlayerMarkerAwake()
        {
            // Single throws unless exactly one root element is named BoneCap, so a menu registered
            // twice would fail here.
            Page page = ((PageLinkElement)Page.Root.Elements.Single(e => e.ElementName == "BoneCap")).LinkedPage;
            // Assert.Equal on sequences checks order as well as names.
            Assert.Equal(new[] { "Capture Motion", "Stop Capture", "Capture Pose", "Settings" }, page.Elements.Select(e => e.ElementName));
            Game.LoadLevel(4f, 2f);
            // The marker placed at x = 4 by the level load is reached through the patch's
            // Instance, so a patched Awake that never ran would fail this check.
            Near(4f, PlayerMarkerPatches.Instance.transform.position.x);
        }

        [Fact]
        public void CaptureMotion_SavesEveryFrameAtTheRate_SoftBonesAtTheirRenderPose()
        {
            MotionClip clip = Record(1f);
            // ModTest sets 60 FPS for every test, so one second of play yields 60 frames.
            Assert.Equal(60, clip.frameCount);
            // One recording leaves two files matching Capture_*, so the default save format writes
            // more than the .bonecap file.
            Assert.Equal(2, Directory.GetFiles(Main.CaptureDirectory, "Capture_*").Length);
            // The hand is sampled in the frame's update; the hair moves after it, before the render.
            AssertSampled(clip, 59, "hand.L", default, Quaternion.identity);
            // Frame 59 is the last of 60, which is why the bones' current transforms still match
            // it.
            AssertSampled(clip, 59, "hair", default, Quaternion.identity);
        }

        [Fact]
        public void CapturePose_CountsDownOnTheHeadSubtitle_ThenSavesOneFrame()
        {
            TMP_Text subtitle = TutorialRig.Instance.headTitles.text_SubTitle;
            Press("Capture Pose");
            // The first count shows as soon as the job is pressed, before any time passes.
            Assert.Equal("Capturing pose in 3...", subtitle.text);
            Game.Play(1.5f);
            Assert.Equal("Capturing pose in 2...", subtitle.text);
            // After 1.5 seconds nothing has been saved yet, not even the pose folder.
            Assert.False(Directory.Exists(Main.PoseDirectory));
            // 3.1 seconds in total passes the three-second countdown.
            Game.Play(1.6f);
            Assert.Equal("Pose Captured!", subtitle.text);
            Assert.Equal(1, Newest(Main.PoseDirectory).frameCount);

            Press("Capture Pose");
            Press("Capture Pose");
            // A second press during a countdown is refused and logged instead of starting another.
            Assert.Contains("Already counting down", Log);
            // Lets the countdown started by the first of these presses run out.
            Game.Play(3.5f);
        }

        [Fact]
        public void CaptureFramerate_SetsTheRate_AndASlowerGameRepeatsFrames()
        {
            Press("Settings/Capture Framerate/120 FPS");
            // The game runs at 60 FPS while capture asks for 120, so capture runs faster than the
            // game.
            MotionClip clip = Record(1f, 60f);
            Assert.Equal(120, clip.frameCount);
            // Floats per frame: each bone's Stride values in the clip's name order.
            int size = clip.names.Length * CaptureSession.Stride;
            for (int f = 0; f < 120; f += 2)
            {
                // Frames 0 and 1, 2 and 3, and so on match, since each game frame is sampled
                // twice.
                Assert.Equal(clip.frames.GetRange(f * size, size), clip.frames.GetRange((f + 1) * size, size));
            }
            // Frames 0 and 2 come from different game frames, so the hand has moved and the pairs
            // are repeats, not a frozen pose.
            Assert.NotEqual(Sample(clip, 0, "hand.L"), Sample(clip, 2, "hand.L"));
        }

        [Fact]
        public void DebugMode_LetsDebugLinesThroughOnlyWhileOn()
        {
            Main.DebugLog("hidden line");
            Press("Settings/Debug Mode");
            Main.DebugLog("shown line");
            Press("Settings/Debug Mode");
            Main.DebugLog("hidden again");
            Assert.Contains("shown line", Log);
            // The substring covers both "hidden line" and "hidden again", so neither press state
            // may leak a line.
            Assert.DoesNotContain("hidden", Log);
        }

        [Fact]
        public void TrackingOrigin_PlayerMarkerPositionAndYaw_ElseTheAvatarAtTheStart()
        {
            // Marker at x = 5, z = 2, turned 90 degrees.
            Game.LoadLevel(5f, 2f, 90f);
            Game.Play(1f);
            MotionClip clip = Record(0.5f);
            Assert.Equal("PlayerMarker", clip.originMode);
            // 0.5 s at 60 FPS gives frames 0-29; the hip is checked relative to the marker's
            // position at floor height and its yaw.
            AssertSampled(clip, 29, "hip", new Vector3(5f, 0f, 2f), Quaternion.AngleAxis(90f, Vector3.up));

            Game.UnloadLevel();
            Transform avatar = Player.RigManager.avatar.transform;
            // Taken before recording, since the fallback origin is where the avatar stands when
            // capture starts.
            Vector3 start = avatar.position;
            clip = Record(0.5f);
            Assert.Contains("Scene Root not available", Log);
            Assert.Equal("Avatar", clip.originMode);
            // With no level the avatar's position and its rotation become the origin.
            AssertSampled(clip, 29, "hip", start, avatar.rotation);

            Press("Settings/Tracking Orgin PlayerMarker");
            Game.LoadLevel(-3f, 1f);
            // With the option toggled off, the avatar is used even though a level with a marker is
            // loaded.
            Assert.Equal("Avatar", Record(0.2f).originMode);
            Press("Settings/Tracking Orgin PlayerMarker");
            Assert.Equal("PlayerMarker", Record(0.2f).originMode);
        }

        [Fact]
        public void SlowMoBypass_OffSamplesRealTime_OnSamplesGameTime()
        {
            Time.timeScale = 0.5f;
            // Time scale 0.5 with the bypass off: one real second still gives 60 frames.
            Assert.Equal(60, Record(1f).frameCount);
            Press("Settings/SlowMo Bypass");
            // With the bypass on, sampling follows game time: 0.5 game seconds at 60 FPS gives 30
            // frames.
            Assert.Equal(30, Record(1f).frameCount);
            Press("Settings/SlowMo Bypass");
        }

        [Fact]
        public void SaveFormat_Bvh_WritesOnlyTheBvhFile()
        {
            Press("Settings/Save Format");
            // Two presses step the format to the BVH-only setting this test checks.
            Press("Settings/Save Format");
            Press("Capture Motion");
            Game.Play(0.2f);
            Press("Stop Capture");
            Press("Settings/Save Format");
            // Exactly one file was written, and it is the .bvh.
            Assert.Equal(new[] { ".bvh" }, Directory.GetFiles(Main.CaptureDirectory).Select(Path.GetExtension));
        }

        [Fact]
        public void OtherMods_RagdollPlayerHoldsTheRootOnTheBody_PhysicsFingersIsRecorded()
        {
            MotionClip live = RagdollClip();
            Assert.False(live.fingerPhysics);
            // Without either mod the root stays at height 0 in every frame.
            Assert.All(Enumerable.Range(0, live.frameCount), f => Near(0f, Sample(live, f, "root")[1]));

            MelonBase[] mods = { Game.LoadMod("RagdollPlayer"), Game.LoadMod("PhysicsFingers") };
            MotionClip clip;
            try { clip = RagdollClip(); }
            finally { foreach (MelonBase mod in mods) mod.Unregister(); }
            Assert.True(clip.fingerPhysics);
            // While ragdolled (frames 30-41) the root keeps its height above the lowest bone.
            for (int f = 30; f < 42; f++) Near(Height(clip, 29), Height(clip, f));
            float held = Sample(clip, 41, "root")[1];
            Assert.True(held > 0.2f);
            // Then it blends back to live tracking over a quarter second.
            Near(held, Sample(clip, 42, "root")[1]);
            Assert.InRange(Sample(clip, 50, "root")[1], 0.01f, held - 0.01f);
            // Frame 58 is 16 frames, about 0.27 s, after frame 42, just past the quarter second,
            // so the root is back at 0.
            Near(0f, Sample(clip, 58, "root")[1]);
        }

        [Fact]
        public void ErrorPaths_StopWhileIdle_StartTwice_BonesDestroyed_NoRig()
        {
            Press("Stop Capture");
            Assert.Contains("Not recording", Log);
            Press("Capture Motion");
            Press("Capture Motion");
            Assert.Contains("Already recording", Log);
            // 0.2 s at 60 FPS records 12 frames.
            Game.Play(0.2f, 60f);
            Game.SwapAvatar();
            Game.Play(0.1f);
            Assert.False(main.recording);
            // Swapping the avatar destroys the captured bones; recording ends on its own and still
            // saves the 12 frames taken.
            Assert.Equal(12, Newest(Main.CaptureDirectory).frameCount);

            Object.Destroy(Player.RigManager.gameObject);
            Press("Capture Motion");
            // With the rig destroyed the start is refused and nothing records.
            Assert.Contains("Rig or Avatar Not Found", Log);
            Assert.False(main.recording);
        }

        /// <summary>Half a second standing, a fifth ragdolled while the body falls, half a second recovered.</summary>
        private static MotionClip RagdollClip()
        {
            Press("Capture Motion");
            Game.Play(0.5f, 60f);
            // Shutting the torso down ragdolls the body, here from frame 30 to frame 41.
            Player.RigManager.physicsRig.torso.shutdown = true;
            Game.Play(0.2f, 60f);
            Player.RigManager.physicsRig.torso.shutdown = false;
            Game.Play(0.5f, 60f);
            Press("Stop Capture");
            return Newest(Main.CaptureDirectory);
        }

        /// <summary>The root's height above the lowest other bone.</summary>
        private static float Height(MotionClip clip, int frame) => Sample(clip, frame, "root")[1]
            - clip.names.Where(n => n != "root").Min(n => Sample(clip, frame, n)[1]);

        /// <summary>
        /// Position and rotation are moved into the origin's frame by subtracting the origin and
        /// undoing the yaw, then each of the Stride floats is compared within 1e-4. The expected
        /// values come from the bone's current transform, so this holds only for a frame whose pose
        /// has not changed since.
        /// </summary>
        private static void AssertSampled(MotionClip clip, int frame, string bone, Vector3 origin, Quaternion yaw)
        {
            float[] sample = Sample(clip, frame, bone);
            Transform t = Game.Bone(bone);
            Vector3 position = Quaternion.Inverse(yaw) * (t.position - origin);
            Quaternion rotation = Quaternion.Inverse(yaw) * t.rotation;
            float[] expected = { position.x, position.y, position.z, rotation.x, rotation.y, rotation.z, rotation.w };
            for (int i = 0; i < CaptureSession.Stride; i++) Near(expected[i], sample[i]);
        }
    }
}
