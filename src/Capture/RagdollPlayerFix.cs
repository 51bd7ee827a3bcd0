using System.Linq;
using BoneLib;
using Il2CppSLZ.Marrow;
using MelonLoader;

namespace BONECAP.Capture
{
    /// <summary>The RagdollPlayer mod and the local player's ragdoll state, for RagdollRootFix.</summary>
    internal static class RagdollPlayerFix
    {
        public static bool Enabled() => MelonBase.RegisteredMelons.Any(m => m.Info.Name == "RagdollPlayer");

        public static void LogStatus()
        {
            Main.DebugLog(Enabled() ? "RagdollPlayer loaded, ragdoll root fix on." : "RagdollPlayer not loaded.");
        }

        /// <summary>True while the local player's physics rig is ragdolled; false with no rig.</summary>
        public static bool Ragdolled()
        {
            RigManager rig = Player.RigManager;
            if (rig == null || rig.physicsRig == null) return false;
            return rig.physicsRig.torso.shutdown || !rig.physicsRig.ballLocoEnabled;
        }
    }
}
