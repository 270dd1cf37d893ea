// Stand-in of the game (RimWorld/Verse) for running the mod here: defs, the def database and the log.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Verse
{
    public class Def
    {
        public string defName;
        public string label;
        public string description;
        public override string ToString() => defName;
        public virtual void ResolveReferences() { }
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly List<T> defsList = new List<T>();
        private static readonly Dictionary<string, T> defsByName = new Dictionary<string, T>();

        public static IEnumerable<T> AllDefs => defsList;
        public static List<T> AllDefsListForReading => defsList;

        public static void Add(T def)
        {
            // A def whose name is already present silently replaces the old one. The game logs an
            // error for a duplicate def name instead.
            if (defsByName.TryGetValue(def.defName, out var old)) defsList.Remove(old);
            defsList.Add(def);
            defsByName[def.defName] = def;
        }

        public static void Clear() { defsList.Clear(); defsByName.Clear(); }

        public static T GetNamed(string defName, bool errorOnFail = true)
        {
            if (defName != null && defsByName.TryGetValue(defName, out var def)) return def;
            if (errorOnFail) Log.Error("Failed to find " + typeof(T) + " named " + defName + ". There are " + defsList.Count + " defs of this type loaded.");
            return null;
        }

        public static T GetNamedSilentFail(string defName) => GetNamed(defName, false);
    }

    /// <summary>Non-generic access to every DefDatabase, by def type.</summary>
    public static class GenDefDatabase
    {
        public static void AddDef(Def def)
        {
            for (var t = def.GetType(); t != null && typeof(Def).IsAssignableFrom(t); t = t.BaseType)
                typeof(DefDatabase<>).MakeGenericType(t).GetMethod("Add").Invoke(null, new object[] { def });
        }

        public static Def GetDef(Type defType, string defName, bool errorOnFail = true) =>
            (Def)typeof(DefDatabase<>).MakeGenericType(defType).GetMethod("GetNamed").Invoke(null, new object[] { defName, errorOnFail });
    }

    public static class Log
    {
        /// <summary>Every line logged, in order, so a host or test can read what happened.</summary>
        public static readonly List<string> Lines = new List<string>();
        public static Action<string> Sink = Console.WriteLine;
        public static void Message(string text) => Write(text);
        public static void Warning(string text) => Write("[warning] " + text);
        public static void Error(string text) => Write("[error] " + text);
        public static IEnumerable<string> Errors => Lines.Where(l => l.StartsWith("[error]"));
        private static void Write(string line) { Lines.Add(line); Sink?.Invoke(line); }
    }

    public interface IExposable { void ExposeData(); }

    public interface ILoadReferenceable { string GetUniqueLoadID(); }
}
