// Stand-ins for Il2CppInterop's arrays and delegates and for the game's own types (BONELAB's SLZ
// assemblies and TextMeshPro) that the mod reads. Plain data holders; not the game.
using System.Runtime.CompilerServices;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.VRMK;
using Il2CppTMPro;
using UnityEngine;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T>
    {
        private readonly T[] items;
        protected Il2CppArrayBase(T[] items) { this.items = items; }
        public int Length => items.Length;
        public T this[int index] => items[index];
    }

    public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        public Il2CppReferenceArray(T[] items) : base(items) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] items) => new Il2CppReferenceArray<T>(items);
    }

    public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(T[] items) : base(items) { }
        public static implicit operator Il2CppStructArray<T>(T[] items) => new Il2CppStructArray<T>(items);
    }
}

namespace Il2CppSystem
{
    /// <summary>Made from a System delegate; + combines as on a delegate.</summary>
    public sealed class Action<T1, T2>
    {
        private readonly System.Action<T1, T2> action;
        private Action(System.Action<T1, T2> action) { this.action = action; }
        public static implicit operator Action<T1, T2>(System.Action<T1, T2> action) => new Action<T1, T2>(action);
        public static Action<T1, T2> operator +(Action<T1, T2> a, Action<T1, T2> b) => new Action<T1, T2>(a?.action + b?.action);
        public void Invoke(T1 arg1, T2 arg2) => action?.Invoke(arg1, arg2);
    }
}

namespace Il2CppSLZ.Marrow
{
    public class RigManager : Component
    {
        public Avatar avatar;
        public AvatarCrateReference AvatarCrate;
        public PhysicsRig physicsRig;
    }

    public class PhysicsRig : Component
    {
        public PhysTorso torso = new PhysTorso();
        public bool ballLocoEnabled = true;
    }

    public class PhysTorso
    {
        public bool shutdown;
    }
}

namespace Il2CppSLZ.Marrow.SceneStreaming
{
    /// <summary>The level's spawn point. StandIn.Game calls Awake when a level loads.</summary>
    public class PlayerMarker : Component
    {
        // Kept out of line, so the Harmony patch on it is always reached.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake() { }
    }
}

namespace Il2CppSLZ.Marrow.Warehouse
{
    public class AvatarCrateReference
    {
        public AvatarCrate Crate;
        public Barcode Barcode;
    }

    public class AvatarCrate
    {
        public string Title;
    }

    public class Barcode
    {
        public string ID;
    }
}

namespace Il2CppSLZ.VRMK
{
    public class Avatar : Component
    {
        public Animator animator;
    }
}

namespace Il2CppSLZ.Bonelab
{
    public class TutorialRig : Component
    {
        public static TutorialRig Instance;
        public HeadTitles headTitles;
    }

    /// <summary>The head subtitle; BoneLib's Notifier shows each message here.</summary>
    public class HeadTitles : Component
    {
        public Transform headFollower;
        public TMP_Text text_SubTitle;
        public string _string_SubTitle;
    }
}

namespace Il2CppTMPro
{
    public class TMP_Text : Component
    {
        public string text = "";
    }
}
