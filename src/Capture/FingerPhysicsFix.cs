using System.Linq;
using MelonLoader;

namespace BONECAP.Capture
{
    /// <summary>Tells whether the PhysicsFingers mod drives the fingers; each clip records it.</summary>
    internal static class FingerPhysicsFix
    {
        public static bool PhysicsFingers() => MelonBase.RegisteredMelons.Any(m => m.Info.Name == "PhysicsFingers");
    }
}
