// Stand-in for MelonLoader 0.7 (the game's mod loader): the melon base classes and attributes,
// the logger (prints), coroutines and UserData. Loading and the game loop are in Game.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type;
            Name = name;
        }
        public Type SystemType { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer = null, string name = null) { }
    }

    public abstract class MelonBase
    {
        private static readonly List<MelonBase> registered = new List<MelonBase>();
        public static IReadOnlyList<MelonBase> RegisteredMelons => registered;
        public MelonInfoAttribute Info { get; internal set; }
        public void Register() => registered.Add(this);
        public void Unregister() => registered.Remove(this);
        public virtual void OnInitializeMelon() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
    }

    public abstract class MelonMod : MelonBase { }

    public static class MelonLogger
    {
        public static void Msg(string txt) => Console.WriteLine(txt);
        public static void Warning(string txt) => Console.WriteLine("[Warning] " + txt);
        public static void Error(string txt) => Console.WriteLine("[Error] " + txt);
    }

    /// <summary>A routine runs to its first yield at once, then one step a frame.</summary>
    public static class MelonCoroutines
    {
        private static readonly List<IEnumerator> running = new List<IEnumerator>();

        public static object Start(IEnumerator routine)
        {
            if (routine.MoveNext()) running.Add(routine);
            return routine;
        }

        internal static void Step()
        {
            foreach (IEnumerator routine in running.ToArray())
            {
                if (!routine.MoveNext()) running.Remove(routine);
            }
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// <summary>./UserData as in the game folder; settable so tests write to a temp folder.</summary>
        public static string UserDataDirectory { get; set; } = Path.Combine(Environment.CurrentDirectory, "UserData");
    }
}
