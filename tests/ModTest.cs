using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using BONECAP.Capture;
using BONECAP.Export;
using BoneLib.BoneMenu;
using MelonLoader.Utils;
using StandIn;
using UnityEngine;
using Xunit;

// The mod and the stand-in game are static, as in the game, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BONECAP.Tests
{
    /// <summary>
    /// Loads BoneCap once as MelonLoader would; each test gets a new level and player, its own
    /// UserData folder and the log.
    /// </summary>
    public abstract class ModTest : IDisposable
    {
        private static readonly Main Loaded = (Main)Game.LoadMod(typeof(Main).Assembly);
        internal readonly Main main = Loaded;
        private readonly StringWriter log = new StringWriter();
        private readonly TextWriter console = Console.Out;

        protected ModTest()
        {
            MelonEnvironment.UserDataDirectory = Directory.CreateTempSubdirectory("bonecap").FullName;
            Console.SetOut(log);
            Time.timeScale = 1f;
            main.frameRate = 60;
            Game.LoadLevel(0f, 0f);
        }

        public void Dispose()
        {
            Console.SetOut(console);
            Directory.Delete(MelonEnvironment.UserDataDirectory, true);
        }

        protected string Log => log.ToString();

        protected static void Press(string path) => Assert.True(Page.Root.Press("BoneCap/" + path), path);

        /// <summary>Capture Motion, the game played for a time at a frame rate, Stop Capture; the clip saved.</summary>
        internal static MotionClip Record(float seconds, float fps = 60f)
        {
            Press("Capture Motion");
            Game.Play(seconds, fps);
            Press("Stop Capture");
            return Newest(Main.CaptureDirectory);
        }

        internal static MotionClip Newest(string directory) => Read(new DirectoryInfo(directory).GetFiles("*.bonecap")
            .OrderBy(f => f.LastWriteTimeUtc).Last().FullName);

        internal static MotionClip Read(string path) =>
            JsonSerializer.Deserialize<MotionClip>(File.ReadAllText(path), new JsonSerializerOptions { IncludeFields = true });

        /// <summary>A bone's sample in a frame: position xyz, rotation xyzw.</summary>
        internal static float[] Sample(MotionClip clip, int frame, string bone) => clip.frames
            .GetRange((frame * clip.names.Length + Array.IndexOf(clip.names, bone)) * CaptureSession.Stride, CaptureSession.Stride).ToArray();

        protected static void Near(float expected, float actual, float tolerance = 1e-4f) =>
            Assert.InRange(actual, expected - tolerance, expected + tolerance);
    }
}
