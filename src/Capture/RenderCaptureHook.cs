using System;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;

namespace BONECAP.Capture
{
    /// <summary>
    /// Hooks RenderPipelineManager's beginCameraRendering event to get a
    /// capture point once per rendered frame, after the frame's updates. It
    /// runs queued end-of-frame actions and feeds the active recording.
    /// </summary>
    internal static class RenderCaptureHook
    {
        public static bool Active { get; private set; }
        /// <summary>
        /// The delegate is kept in a field so the same instance stays referenced while registered.
        /// </summary>
        private static Il2CppSystem.Action<ScriptableRenderContext, Camera> callback;
        private static Action nextFrame;

        /// <summary>Registers the hook once.</summary>
        public static void Register()
        {
            // Repeated calls are ignored once registered. A failed register leaves Active false,
            // so the next call tries again.
            if (Active) return;
            try
            {
                callback = (Action<ScriptableRenderContext, Camera>)OnBeginCameraRendering;
                RenderPipelineManager.beginCameraRendering += callback;
                Active = true;
                Main.DebugLog("Render capture hook registered.");
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Render capture hook failed, soft bones use the ArtRig pose instead: " + e.Message);
            }
        }

        /// <summary>Runs on the next frame's end of frame capture point, before the frame is captured.</summary>
        public static void RunNextFrame(Action action)
        {
            Register();
            // Actions queued within one frame all run together on the next capture point.
            nextFrame += action;
        }

        private static int lastFrame = -1;

        private static void OnBeginCameraRendering(ScriptableRenderContext context, Camera camera)
        {
            // Once per frame, on the first camera's render.
            int frame = Time.frameCount;
            if (frame == lastFrame) return;
            lastFrame = frame;

            // Queued actions run before the frame is captured.
            if (nextFrame != null)
            {
                Action action = nextFrame;
                // Cleared before running so an action that queues another waits for the following
                // frame instead of running now.
                nextFrame = null;
                try { action(); }
                catch (Exception e) { MelonLogger.Error($"End of frame action failed: {e}"); }
            }

            try
            {
                if (Main.Instance is Main main && main.recording)
                {
                    // Recording goes on after a queued action fails, since each step has its own
                    // catch.
                    main.OnFrameRendered();
                }
            }
            catch (Exception e)
            {
                MelonLogger.Error($"Capture frame failed: {e}");
            }
        }
    }
}
