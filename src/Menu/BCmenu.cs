/*
 * Builds the mod's BoneMenu page, with actions to start a capture, stop it and capture a pose. It
 * also builds a Settings page whose entries write straight into Main's fields. Each toggle starts
 * from the field's value at the time the menu is built.
 */
using BONECAP.Capture;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;

namespace BONECAP.Menu
{
    internal static class BCmenu
    {
        public static void Build(Main main)
        {
            Page root = Page.Root.CreatePage("BoneCap", Color.red);
            root.CreateFunction("Capture Motion", Color.blue, main.StartRecording);
            root.CreateFunction("Stop Capture", Color.green, main.StopRecording);
            root.CreateFunction("Capture Pose", Color.magenta, () => PoseCapture.Start(main));

            Page optionsPage = root.CreatePage("Settings", Color.white);

            Page framerate = optionsPage.CreatePage("Capture Framerate", Color.cyan);
            // Only these six rates are offered. A change applies to the next session, since a
            // running one keeps its own rate.
            framerate.CreateFunction("120 FPS", Color.red, () => main.FrameRateSetting(120));
            framerate.CreateFunction("90 FPS", Color.magenta, () => main.FrameRateSetting(90));
            framerate.CreateFunction("60 FPS", Color.green, () => main.FrameRateSetting(60));
            framerate.CreateFunction("30 FPS", Color.yellow, () => main.FrameRateSetting(30));
            framerate.CreateFunction("20 FPS", Color.blue, () => main.FrameRateSetting(20));
            framerate.CreateFunction("12 FPS", Color.white, () => main.FrameRateSetting(12));

            // Logged even when debug mode is off, since DebugLog would stay silent then.
            optionsPage.CreateBool("Debug Mode", Color.yellow, Main.debugMode, (val) =>
            {
                Main.debugMode = val;
                MelonLogger.Msg("[BoneCap] Debug Mode " + (Main.debugMode ? "ON" : "OFF"));
            });

            // Turning the option on looks up the marker at once, so debug mode logs whether one is
            // available.
            optionsPage.CreateBool("Tracking Orgin PlayerMarker", Color.magenta, main.usePlayerMarker, (val) =>
            {
                main.usePlayerMarker = val;
                Main.DebugLog($"Use PlayerMarker Origin set to {main.usePlayerMarker}.");
                if (val) main.FindSceneRoot();
            });

            optionsPage.CreateBool("SlowMo Bypass", Color.cyan, main.slowMoBypass, (val) =>
            {
                main.slowMoBypass = val;
                Main.DebugLog($"SlowMo Bypass set to {val}.");
            });

            optionsPage.CreateEnum("Save Format", Color.green, Main.saveFormat, (val) =>
            {
                // The callback's value is cast back to SaveFormat, and every save after this uses
                // it.
                Main.saveFormat = (SaveFormat)val;
                Main.DebugLog($"Save Format set to {val}.");
            });

        }
    }
}
