/*
 * Checks the rules the capture jobs rest on: AvatarSkeleton.Build's bone order, renaming of
 * duplicate names, humanoid slots and rest poses, a .bonecap round trip through ClipWriter and
 * ModTest.Read, and BVH channels written from a hand-built three-bone clip with known turns.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BONECAP.Capture;
using BONECAP.Export;
using BoneLib;
using MelonLoader.Utils;
using StandIn;
using UnityEngine;
using Xunit;

namespace BONECAP.Tests
{
    /// <summary>The rules the jobs rest on: the skeleton's bone set and rest, and the two file formats.</summary>
    public class RuleTests : ModTest
    {
        [Fact]
        public void AvatarSkeleton_ParentsFirst_DuplicateNames_HumanoidSlots_BindposeRest()
        {
            // The arm is turned and the root lifted before building, so rest values can be told
            // apart from the current pose.
            Game.Bone("upperarm.L").localRotation = Quaternion.AngleAxis(40f, Vector3.right);
            Game.Bone("root").localPosition = new Vector3(0f, 0.5f, 0f);
            AvatarSkeleton skeleton = AvatarSkeleton.Build(Player.RigManager);
            int Index(string name) => skeleton.bones.FindIndex(b => b.name == name);
            // Each parent index is lower than its bone's own, so parents come first; the root's -1
            // passes too.
            Assert.All(Enumerable.Range(0, skeleton.bones.Count), i => Assert.True(skeleton.bones[i].parent < i));
            Assert.Equal(Index("upperarm.L"), skeleton.bones[Index("twist")].parent);
            // A second bone named twist, under the right arm, comes out as twist_2.
            Assert.Equal(Index("upperarm.R"), skeleton.bones[Index("twist_2")].parent);
            Assert.Equal("Hips", skeleton.bones[Index("hip")].human);
            // A bone with no humanoid slot gets an empty string.
            Assert.Equal("", skeleton.bones[Index("hair")].human);
            // A mesh bone's rest is its bindpose, not its pose now; the root, in no mesh, rests as it stands.
            CapturedBone arm = skeleton.bones[Index("upperarm.L")];
            Assert.True(arm.bindPose);
            Near(1.5f, arm.restPosition.y);
            // The arm rests 1.5 up with identity rotation (w = 1), not at its 40-degree turn.
            Near(1f, arm.restRotation.w);
            Assert.False(skeleton.bones[Index("root")].bindPose);
            // The root's rest is its current 0.5 lift.
            Near(0.5f, skeleton.bones[Index("root")].restPosition.y);
        }

        [Fact]
        public void BoneCapFile_ReadsBackTheSameClip()
        {
            AvatarSkeleton skeleton = AvatarSkeleton.Build(Player.RigManager);
            CaptureSession session = new CaptureSession(skeleton, 30f, "Avatar", default, Quaternion.identity, false);
            session.Capture();
            Game.Bone("hand.L").localPosition = new Vector3(-0.4f, 0.1f, 0f);
            // The hand moves between the two captures, so the frames differ.
            session.Capture();
            MotionClip clip = session.ToClip();
            string path = Path.Combine(MelonEnvironment.UserDataDirectory, "clip.bonecap");
            ClipWriter.WriteBoneCap(clip, path);
            MotionClip read = Read(path);
            Assert.Equal(clip.names, read.names);
            Assert.Equal(clip.parents, read.parents);
            Assert.Equal(2, read.frameCount);
            // Names, parents, frame count and every float survive the JSON write and read.
            Assert.Equal(clip.frames, read.frames);
        }

        [Fact]
        public void Bvh_ChannelsHoldEachBonesTurnInItsParent_RootPositionLessOffset()
        {
            Quaternion rest = Quaternion.AngleAxis(30f, Vector3.right);
            // Y90 is applied after the rest turn, so mid and tip keep the same turn relative to
            // each other.
            Quaternion turned = Quaternion.AngleAxis(90f, Vector3.up) * rest;
            float[] Bone(float y, Quaternion q, float x = 0f, float z = 0f) => new[] { x, y, z, q.x, q.y, q.z, q.w };
            // root > mid > tip, all resting turned 30 degrees about X; in frame 1 mid and tip turn 90 about Y.
            MotionClip clip = new MotionClip
            {
                names = new[] { "root", "mid", "tip" },
                parents = new[] { -1, 0, 1 },
                rest = Bone(1f, rest).Concat(Bone(1.5f, rest)).Concat(Bone(2f, rest)).ToArray(),
                frames = Bone(1f, rest).Concat(Bone(1.5f, rest)).Concat(Bone(2f, rest))
                    .Concat(Bone(1f, rest, 0.3f, 0.2f)).Concat(Bone(1.5f, turned)).Concat(Bone(2f, turned)).ToList(),
                frameCount = 2,
                frameRate = 30f
            };
            string path = Path.Combine(MelonEnvironment.UserDataDirectory, "turn.bvh");
            ClipWriter.WriteBvh(clip, path);
            string[] lines = File.ReadAllLines(path);
            // Mid sits 1.5 - 1.0 = 0.5 above the root; the two tabs mark a child of the root.
            Assert.Contains("\t\tOFFSET 0 0.5 0", lines);
            Assert.Contains("Frames: 2", lines);
            // 1/30 s written to six places; the lines after it are the frames.
            string[] motion = lines.SkipWhile(l => l != "Frame Time: 0.033333").Skip(1).ToArray();
            Assert.Equal(2, motion.Length);
            float[] channels = motion[1].Split(' ').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            // Root position and rotation (6) plus three rotation channels for each of mid and tip.
            Assert.Equal(12, channels.Length);
            // Root position plus OFFSET (0, 1, 0) is the sample with X mirrored.
            Near(-0.3f, channels[0]);
            Near(0f, channels[1]);
            Near(0.2f, channels[2]);
            // Channels 6-8 are mid's turn; its 90-degree turn in its parent shows as plus or minus
            // 90.
            Near(90f, Math.Abs(channels[8]), 1e-3f);
            // The root's rotation has not changed, and tip turns with mid, so its turn in mid is
            // zero.
            foreach (int i in new[] { 3, 4, 5, 6, 7, 9, 10, 11 }) Near(0f, channels[i], 1e-3f);
        }
    }
}
