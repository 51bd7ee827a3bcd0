/*
 * Takes a single-frame pose after a three-second countdown shown as a notification. The coroutine
 * waits for the popup to appear as the head subtitle, so it can rewrite the number each second,
 * and then queues the capture on the render hook. The counting flag blocks a second countdown and
 * also makes Capture run only once, whether from the hook or directly. Capture builds a one-frame
 * CaptureSession with the current origin and saves it under the Poses directory.
 */
using System;
using System.Collections;
using BoneLib.Notifications;
using Il2CppSLZ.Bonelab;
using MelonLoader;
using UnityEngine;

namespace BONECAP.Capture
{
    /// <summary>
    /// Single-frame pose capture, with a visible countdown.
    /// </summary>
    internal static class PoseCapture
    {
        private const int Seconds = 3;
        private static bool counting;
        /// <summary>
        /// When set, no popup is sent and there is no subtitle to update.
        /// </summary>
        internal static bool QuietPopup { get; set; }
        public static float LastCaptureTime { get; private set; } = -100f;
        public static bool Counting => counting;
        public static int SecondsLeft { get; private set; }

        public static void Start(Main main)
        {
            if (counting)
            {
                Main.Send("BoneCap", "Already counting down", NotificationType.Warning, 1.5f);
                return;
            }
            MelonCoroutines.Start(Countdown(main));
        }

        private static string Label(int n) => $"Capturing pose in {n}...";

        private static IEnumerator Countdown(Main main)
        {
            counting = true;
            SecondsLeft = Seconds;
            Main.DebugLog($"Pose countdown started ({Seconds}s).");

            // Waits up to five seconds for the notification to show as the
            // head subtitle, so the countdown can update it.
            HeadTitles titles = null;
            // In quiet mode titles stays null, so every SetText below does nothing.
            if (!QuietPopup)
            {
                Main.Send("BoneCap", Label(Seconds), NotificationType.Information, 4.5f);
                float appear = Time.unscaledTime + 5f;
                while (Time.unscaledTime < appear)
                {
                    titles = Titles();
                    if (Showing(titles, Label(Seconds))) break;
                    yield return null;
                }
            }

            // Counts 2, 1, 0, one unscaled second apart. The label shows 2 and then 1, and at 0
            // the capture is scheduled, about three seconds after the first label.
            for (int n = Seconds - 1; n >= 0; n--)
            {
                float next = Time.unscaledTime + 1f;
                while (Time.unscaledTime < next) yield return null;
                SecondsLeft = n;
                if (n > 0) SetText(titles, Label(n));
            }

            // Capture from the render hook on the next frame, or right away
            // if the hook isn't running.
            RenderCaptureHook.RunNextFrame(() => Capture(main, titles));
            // If both paths fire, the second finds counting false and returns.
            if (!RenderCaptureHook.Active) Capture(main, titles);
        }

        private static HeadTitles Titles()
        {
            // Any failure to reach the head titles gives null, which the other helpers treat as no
            // subtitle.
            try { return TutorialRig.Instance?.headTitles; }
            catch { return null; }
        }

        private static bool Showing(HeadTitles titles, string text)
        {
            try
            {
                return titles != null && titles.headFollower.gameObject.activeInHierarchy
                    && titles.text_SubTitle.text == text;
            }
            catch { return false; }
        }

        private static void SetText(HeadTitles titles, string text)
        {
            try
            {
                // Leaves the subtitle alone once it shows some other message.
                if (titles == null || !titles.text_SubTitle.text.StartsWith("Capturing pose")) return;
                titles._string_SubTitle = text;
                titles.text_SubTitle.text = text;
            }
            catch { }
        }

        private static void Capture(Main main, HeadTitles titles)
        {
            // Runs once per countdown.
            if (!counting) return;
            counting = false;
            try
            {
                // While recording, the skeleton built by StartRecording is reused; otherwise one
                // is built now.
                if (!main.recording && !main.BuildSkeleton())
                {
                    Main.Send("Error", "Rig or Avatar Not Found", NotificationType.Error, 3f); return;
                }

                main.ResolveOrigin(out Vector3 originPosition, out Quaternion originRotation, out string originMode);
                // The constructor also sets up ragdoll and soft-bone handling, but only one frame
                // is captured.
                CaptureSession pose = new CaptureSession(main.skeleton, main.frameRate, originMode,
                    originPosition, originRotation, FingerPhysicsFix.PhysicsFingers());
                if (!pose.Capture()) { Main.Send("Error", "Pose capture failed", NotificationType.Error, 3f); return; }

                // Named by local date and time to the second.
                string posePath = Main.SaveCapture(pose.ToClip(), Main.PoseDirectory,
                    $"Pose_{DateTime.Now:yyyyMMdd_HHmmss}");
                Main.DebugLog("Pose captured: " + posePath);
                LastCaptureTime = Time.unscaledTime;
                SetText(titles, "Pose Captured!");
            }
            catch (Exception e)
            {
                MelonLogger.Error($"Pose capture failed: {e}");
                Main.Send("Error", "Pose capture failed", NotificationType.Error, 3f);
            }
        }
    }
}
