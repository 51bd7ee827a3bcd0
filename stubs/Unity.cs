// Stand-in for UnityEngine, which can't run here: the Object, GameObject and Transform hierarchy,
// left-handed Vector3/Quaternion/Matrix4x4 math (System.Numerics does the work), Time, and the
// members the mod calls of meshes, animators and rendering. Not the engine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using SN = System.Numerics;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;
        /// <summary>
        /// A zero vector gives NaN components here, unlike Unity, which returns the zero vector
        /// when the magnitude is very small.
        /// </summary>
        public Vector3 normalized => this * (1f / MathF.Sqrt(sqrMagnitude));
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        internal SN.Vector3 Num => new SN.Vector3(x, y, z);
        internal static Vector3 From(SN.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
    }

    /// <summary>Unity's quaternion: a * b applies b first, q * v rotates v.</summary>
    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);
        public static Quaternion Inverse(Quaternion q) => From(SN.Quaternion.Inverse(q.Num));
        public static Quaternion AngleAxis(float angle, Vector3 axis) =>
            From(SN.Quaternion.CreateFromAxisAngle(axis.normalized.Num, angle * Mathf.Deg2Rad));
        /// <summary>Z along forward, Y toward upwards, X = upwards x forward.</summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            // A zero forward gives NaN components in this stub, whereas Unity logs that the
            // viewing vector is zero and returns identity.
            SN.Vector3 z = SN.Vector3.Normalize(forward.Num);
            SN.Vector3 x = SN.Vector3.Normalize(SN.Vector3.Cross(upwards.Num, z));
            SN.Vector3 y = SN.Vector3.Cross(z, x);
            return From(SN.Quaternion.CreateFromRotationMatrix(new SN.Matrix4x4(
                x.X, x.Y, x.Z, 0f, y.X, y.Y, y.Z, 0f, z.X, z.Y, z.Z, 0f, 0f, 0f, 0f, 1f)));
        }
        public static Quaternion operator *(Quaternion a, Quaternion b) => From(a.Num * b.Num);
        public static Vector3 operator *(Quaternion q, Vector3 v) => Vector3.From(SN.Vector3.Transform(v.Num, q.Num));
        internal SN.Quaternion Num => new SN.Quaternion(x, y, z, w);
        internal static Quaternion From(SN.Quaternion q) => new Quaternion(q.X, q.Y, q.Z, q.W);
    }

    /// <summary>
    /// Column-major, for column vectors. Its fields lie in the order of System.Numerics' row-vector
    /// matrix, which is this one transposed, so the two are reinterpreted rather than copied.
    /// </summary>
    public struct Matrix4x4
    {
        public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;
        public Matrix4x4 inverse
        {
            get
            {
                SN.Matrix4x4.Invert(Num, out SN.Matrix4x4 result);
                return From(result);
            }
        }
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => From(SN.Matrix4x4.CreateScale(s.Num)
            * SN.Matrix4x4.CreateFromQuaternion(q.Num) * SN.Matrix4x4.CreateTranslation(pos.Num));
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => From(b.Num * a.Num);
        public Vector3 MultiplyPoint3x4(Vector3 point) => Vector3.From(SN.Vector3.Transform(point.Num, Num));
        internal SN.Matrix4x4 Num => Unsafe.As<Matrix4x4, SN.Matrix4x4>(ref this);
        internal static Matrix4x4 From(SN.Matrix4x4 m) => Unsafe.As<SN.Matrix4x4, Matrix4x4>(ref m);
    }

    public static class Mathf
    {
        public const float Deg2Rad = MathF.PI / 180f;
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static float Sin(float f) => MathF.Sin(f);
        public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
    }

    /// <summary>Advanced by StandIn.Game once per frame.</summary>
    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    /// <summary>
    /// This stub has no alpha; Unity's Color also has a, which its three-argument constructor sets
    /// to 1, so none of these colors carries one.
    /// </summary>
    public struct Color
    {
        public float r, g, b;
        public Color(float r, float g, float b) { this.r = r; this.g = g; this.b = b; }
        public static Color red => new Color(1f, 0f, 0f);
        public static Color green => new Color(0f, 1f, 0f);
        public static Color blue => new Color(0f, 0f, 1f);
        public static Color white => new Color(1f, 1f, 1f);
        public static Color yellow => new Color(1f, 0.92f, 0.016f);
        public static Color cyan => new Color(0f, 1f, 1f);
        public static Color magenta => new Color(1f, 0f, 1f);
    }

    /// <summary>A destroyed object, or one under a destroyed GameObject, equals null.</summary>
    public class Object
    {
        private static int nextId;
        private readonly int id = ++nextId;
        private bool destroyed;
        public virtual string name { get; set; }
        public int GetInstanceID() => id;
        internal virtual bool Dead => destroyed;

        /// <summary>Destroys at once; a destroyed GameObject leaves its parent, its children go with it.</summary>
        public static void Destroy(Object obj)
        {
            // Unity delays destruction until after the current Update loop, so there the object
            // still compares non-null until then; here it equals null as soon as this returns.
            obj.destroyed = true;
            (obj as GameObject)?.transform.Attach(null);
        }

        public static bool operator ==(Object a, Object b) =>
            a is null || a.Dead ? b is null || b.Dead : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        internal override bool Dead => base.Dead || transform.parent is Transform p && p.gameObject.Dead;
        /// <summary>
        /// Only the flag changes here; Unity also runs OnEnable or OnDisable on the scripts of this
        /// object and of those under it.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            return component;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) => Tree()
            .Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

        private IEnumerable<GameObject> Tree() => Enumerable.Range(0, transform.childCount)
            .SelectMany(i => transform.GetChild(i).gameObject.Tree()).Prepend(this);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        internal override bool Dead => base.Dead || gameObject.Dead;
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Transform : Component
    {
        private readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        /// <summary>Reparents keeping the local pose (worldPositionStays false).</summary>
        internal void Attach(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parent is null ? local : parent.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get
            {
                Matrix4x4 m = localToWorldMatrix;
                return new Vector3(m.m03, m.m13, m.m23);
            }
            set => localPosition = parent is null ? value : parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => parent is null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent is null ? value : Quaternion.Inverse(parent.rotation) * value;
        }
        public Vector3 lossyScale
        {
            get
            {
                Vector3 s = parent is null ? new Vector3(1f, 1f, 1f) : parent.lossyScale;
                return new Vector3(s.x * localScale.x, s.y * localScale.y, s.z * localScale.z);
            }
        }
    }

    public class Camera : Component { }

    public class Mesh : Object
    {
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Matrix4x4> bindposes { get; set; }
    }

    public class SkinnedMeshRenderer : Component
    {
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Transform> bones { get; set; }
        public Mesh sharedMesh { get; set; }
    }

    public class Animator : Component
    {
        /// <summary>
        /// StandIn.Game fills this map directly, whereas Unity's Animator takes its humanoid bone
        /// map from the humanoid Avatar asset it is given.
        /// </summary>
        internal readonly Dictionary<HumanBodyBones, Transform> humanBones = new Dictionary<HumanBodyBones, Transform>();
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) =>
            humanBones.TryGetValue(humanBoneId, out Transform bone) ? bone : null;
    }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck,
        Head, LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand,
        RightHand, LeftToes, RightToes, LeftEye, RightEye, Jaw, LeftThumbProximal, LeftThumbIntermediate,
        LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal, LeftMiddleProximal,
        LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal, RightThumbProximal, RightThumbIntermediate,
        RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal, RightMiddleProximal,
        RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal, UpperChest, LastBone
    }
}

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        /// <summary>Raised by StandIn.Game once per camera per rendered frame.</summary>
        public static Il2CppSystem.Action<ScriptableRenderContext, Camera> beginCameraRendering;
    }
}
