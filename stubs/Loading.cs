// Stand-in of the game (RimWorld/Verse) for running the mod here: mod loading, XML defs and patches, DefOf, translations, content and mod settings.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using UnityEngine;

namespace RimWorld
{
    /// <summary>Marks a static class whose public static def fields are filled by name after the defs are loaded.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DefOfAttribute : Attribute { }
}

namespace Verse
{
    /// <summary>Marks a class whose static constructor runs once everything is loaded.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartupAttribute : Attribute { }

    public class ModContentPack
    {
        public string RootDir;
        public string FolderName;
        public string PackageId;
        public string Name;
        public List<Assembly> assemblies = new List<Assembly>();
        public override string ToString() => Name;
    }

    public abstract class Mod
    {
        private ModSettings modSettings;
        public ModContentPack Content { get; }

        public Mod(ModContentPack content) => Content = content;

        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings != null)
            {
                if (modSettings is T cached) return cached;
                Log.Error("Mod " + Content.Name + " asked for settings " + typeof(T).Name + " but already has " + modSettings.GetType().Name);
                return null;
            }
            string path = SettingsFilePath(typeof(T));
            if (File.Exists(path))
            {
                try
                {
                    ModSettings loaded = null;
                    Scribe.loader.InitLoading(path);
                    Scribe_Deep.Look(ref loaded, "ModSettings");
                    Scribe.loader.FinalizeLoading();
                    modSettings = loaded as T;
                }
                catch (Exception e)
                {
                    Scribe.Reset();
                    Log.Error("Could not load settings of mod " + Content.Name + " from " + path + ": " + e.Message);
                }
            }
            if (modSettings == null) modSettings = new T();
            modSettings.Mod = this;
            return (T)modSettings;
        }

        public void WriteSettings() => modSettings?.Write();

        internal string SettingsFilePath(Type settingsType) =>
            Path.Combine(GenFilePaths.ConfigFolderPath, "Mod_" + Content.FolderName + "_" + settingsType.Name + ".xml");

        public virtual void DoSettingsWindowContents(Rect inRect) { }

        public virtual string SettingsCategory() => "";
    }

    public class ModSettings : IExposable
    {
        public Mod Mod;

        public virtual void ExposeData() { }

        public void Write()
        {
            var self = this;
            Scribe.saver.InitSaving(Mod.SettingsFilePath(GetType()), "SettingsBlock");
            try { Scribe_Deep.Look(ref self, "ModSettings"); }
            finally { Scribe.saver.FinalizeSaving(); }
        }
    }

    public static class GenFilePaths
    {
        /// <summary>
        /// This is a settable path under the system temp folder. The game's config folder is fixed
        /// under its own user data folder.
        /// </summary>
        public static string ConfigFolderPath { get; set; } = Path.Combine(Path.GetTempPath(), "GameStandIn", "Config");
    }

    public static class LoadedModManager
    {
        public static List<ModContentPack> RunningMods = new List<ModContentPack>();
        public static List<Mod> ModHandles = new List<Mod>();
        internal static readonly Dictionary<string, object> contentCache = new Dictionary<string, object>();

        /// <summary>Does what the game does at start: the stand-in's Data folder is the core pack, then the given mods in order.</summary>
        public static void LoadAll(params (string folder, Assembly assembly)[] mods)
        {
            var previousDefTypes = GenTypes.AllTypes.Where(IsDefType).ToList();
            RunningMods = new List<ModContentPack>();
            ModHandles = new List<Mod>();
            GenTypes.ClearCache();
            contentCache.Clear();
            Translator.Clear();
            var core = new ModContentPack
            {
                RootDir = Path.Combine(Path.GetDirectoryName(typeof(Def).Assembly.Location) ?? ".", "Data"),
                FolderName = "Core", PackageId = "ludeon.rimworld", Name = "Core"
            };
            core.assemblies.Add(typeof(Def).Assembly);
            RunningMods.Add(core);
            foreach (var (folder, assembly) in mods) RunningMods.Add(ReadPack(folder, assembly));
            foreach (var t in previousDefTypes.Concat(GenTypes.AllTypes.Where(IsDefType)).Distinct())
                typeof(DefDatabase<>).MakeGenericType(t).GetMethod("Clear").Invoke(null, null);

            DirectXmlLoader.LoadDefs(RunningMods);
            FillDefOfs();
            // The Keyed text of every language folder of every pack goes into one table, so later
            // packs and non-English languages override earlier text. The game loads only the
            // active language and falls back to English.
            foreach (var pack in RunningMods) Translator.LoadKeyed(pack.RootDir);
            // Mod subclasses are constructed here only after defs, DefOf fields and translations
            // are loaded. The game constructs them before it reads any def XML, so a constructor
            // that changes how XML is loaded takes effect there but comes too late here.
            foreach (var pack in RunningMods.Skip(1))
                foreach (var t in pack.assemblies.SelectMany(GenTypes.TypesIn).Where(t => !t.IsAbstract && typeof(Mod).IsAssignableFrom(t)))
                {
                    try { ModHandles.Add((Mod)Activator.CreateInstance(t, pack)); }
                    catch (Exception e) { Log.Error("Error while constructing mod " + t + ": " + (e.InnerException ?? e)); }
                }
            foreach (var t in GenTypes.AllTypes.Where(t => t.IsDefined(typeof(StaticConstructorOnStartupAttribute), false)))
            {
                try { RuntimeHelpers.RunClassConstructor(t.TypeHandle); }
                catch (Exception e) { Log.Error("Error in static constructor of " + t + ": " + (e.InnerException ?? e)); }
            }
        }

        private static bool IsDefType(Type t) => typeof(Def).IsAssignableFrom(t) && !t.ContainsGenericParameters;

        private static ModContentPack ReadPack(string folder, Assembly assembly)
        {
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var pack = new ModContentPack { RootDir = root, FolderName = Path.GetFileName(root) };
            if (assembly != null) pack.assemblies.Add(assembly);
            string about = Path.Combine(root, "About", "About.xml");
            if (!File.Exists(about)) Log.Warning("Mod folder " + root + " has no About/About.xml");
            var doc = File.Exists(about) ? DirectXmlLoader.LoadXml(about) : null;
            pack.Name = doc?.SelectSingleNode("ModMetaData/name")?.InnerText ?? pack.FolderName;
            pack.PackageId = doc?.SelectSingleNode("ModMetaData/packageId")?.InnerText ?? pack.FolderName;
            return pack;
        }

        private static void FillDefOfs()
        {
            foreach (var t in GenTypes.AllTypes.Where(t => t.IsDefined(typeof(RimWorld.DefOfAttribute), false)))
                foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => typeof(Def).IsAssignableFrom(f.FieldType)))
                {
                    var def = GenDefDatabase.GetDef(f.FieldType, f.Name, false);
                    if (def == null) Log.Error("Failed to find " + f.FieldType.Name + " named " + f.Name + " for " + t.Name + "." + f.Name);
                    f.SetValue(null, def);
                }
        }
    }

    /// <summary>Finds types by short or full name in the stand-in and the loaded mods' assemblies.</summary>
    public static class GenTypes
    {
        private static readonly string[] PreferredNamespaces = { "Verse", "RimWorld", "Wudao", "Verse.AI" };
        private static readonly Dictionary<string, Type> cache = new Dictionary<string, Type>();

        internal static IEnumerable<Assembly> AllAssemblies =>
            new[] { typeof(Def).Assembly }.Concat(LoadedModManager.RunningMods.SelectMany(m => m.assemblies)).Distinct();

        internal static IEnumerable<Type> AllTypes => AllAssemblies.SelectMany(TypesIn);

        internal static IEnumerable<Type> TypesIn(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        internal static void ClearCache() => cache.Clear();

        public static Type GetTypeInAnyAssembly(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (cache.TryGetValue(name, out var found)) return found;
            var types = AllTypes.ToList();
            found = types.FirstOrDefault(t => t.FullName == name)
                ?? PreferredNamespaces.Select(ns => types.FirstOrDefault(t => t.Namespace == ns && t.Name == name)).FirstOrDefault(t => t != null)
                ?? types.FirstOrDefault(t => t.Name == name)
                ?? Type.GetType(name, false);
            cache[name] = found;
            return found;
        }
    }

    /// <summary>Parses the text forms used in def XML and in saves.</summary>
    internal static class ParseHelper
    {
        public static bool HandlesType(Type t) =>
            t == typeof(string) || t == typeof(Type) || t.IsEnum || t.IsPrimitive || t == typeof(Color) || FromStringMethod(t) != null;

        private static MethodInfo FromStringMethod(Type t) =>
            t.GetMethod("FromString", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);

        public static object FromString(string s, Type t)
        {
            if (t == typeof(string)) return s;
            s = s.Trim();
            if (t == typeof(Type)) return GenTypes.GetTypeInAnyAssembly(s) ?? throw new ArgumentException("Could not find a type named " + s);
            if (t.IsEnum) return Enum.Parse(t, s);
            if (t.IsPrimitive) return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
            if (t == typeof(Color))
            {
                var v = s.Trim('(', ')', 'R', 'G', 'B', 'A', ' ').Split(',').Select(p => float.Parse(p, CultureInfo.InvariantCulture)).ToList();
                if (v.Any(x => x > 1f)) v = v.Select(x => x / 255f).ToList();
                return new Color(v[0], v[1], v[2], v.Count > 3 ? v[3] : 1f);
            }
            var m = FromStringMethod(t) ?? throw new ArgumentException("Cannot read text as " + t.Name);
            try { return m.Invoke(null, new object[] { s }); }
            catch (TargetInvocationException e) { throw e.InnerException ?? e; }
        }

        public static string ToText(object value)
        {
            switch (value)
            {
                case Type type: return type.FullName;
                case Color c: return string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2}, {3})", c.r, c.g, c.b, c.a);
                case IFormattable f when value.GetType().IsPrimitive: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }
    }

    /// <summary>Def references met while reading XML; resolved once every def is in its DefDatabase.</summary>
    public static class DirectXmlCrossRefLoader
    {
        private static readonly List<(object wanter, string fieldName, string defName)> wantedFields = new List<(object, string, string)>();
        private static readonly List<(IList list, Type defType, string defName)> wantedListItems = new List<(IList, Type, string)>();

        public static void RegisterObjectWantsCrossRef(object wanter, string fieldName, string targetDefName) =>
            wantedFields.Add((wanter, fieldName, targetDefName));

        internal static void RegisterListWantsCrossRef(IList list, Type defType, string targetDefName) =>
            wantedListItems.Add((list, defType, targetDefName));

        internal static void Clear()
        {
            wantedFields.Clear();
            wantedListItems.Clear();
        }

        internal static void ResolveAllWantedCrossReferences()
        {
            foreach (var (wanter, fieldName, defName) in wantedFields)
            {
                var field = DirectXmlLoader.FindField(wanter.GetType(), fieldName);
                if (field == null || !typeof(Def).IsAssignableFrom(field.FieldType))
                {
                    Log.Error("Cross-reference wanter " + wanter.GetType().Name + " has no def field named " + fieldName);
                    continue;
                }
                field.SetValue(wanter, Resolve(field.FieldType, defName, wanter.GetType().Name + "." + fieldName));
            }
            foreach (var (list, defType, defName) in wantedListItems)
            {
                var def = Resolve(defType, defName, "a list of " + defType.Name);
                if (def != null) list.Add(def);
            }
            Clear();
        }

        private static Def Resolve(Type defType, string defName, string wanter)
        {
            defName = defName?.Trim();
            if (string.IsNullOrEmpty(defName) || defName == "null") return null;
            var def = GenDefDatabase.GetDef(defType, defName, false);
            if (def == null) Log.Error("Could not resolve cross-reference: no " + defType.Name + " named " + defName + " found to give to " + wanter);
            return def;
        }
    }

    /// <summary>Reads Defs/**/*.xml of every pack, applies Patches/**/*.xml and ParentName inheritance, and builds the defs.</summary>
    internal static class DirectXmlLoader
    {
        private static string curDef;

        public static void LoadDefs(List<ModContentPack> packs)
        {
            DirectXmlCrossRefLoader.Clear();
            var doc = new XmlDocument();
            var root = doc.AppendChild(doc.CreateElement("Defs"));
            // Only the Defs and Patches folders directly under a pack's root are read. The game
            // also honours LoadFolders.xml and version subfolders.
            foreach (var file in packs.SelectMany(p => XmlFiles(p.RootDir, "Defs")))
                foreach (var el in Elements(LoadXml(file)?.DocumentElement)) root.AppendChild(doc.ImportNode(el, true));
            foreach (var file in packs.SelectMany(p => XmlFiles(p.RootDir, "Patches")))
                foreach (var op in Elements(LoadXml(file)?.DocumentElement)) ApplyPatch(op, doc, file);

            var elements = Elements(root).ToList();
            var named = new Dictionary<string, XmlElement>();
            foreach (var el in elements.Where(e => e.HasAttribute("Name"))) named[el.GetAttribute("Name")] = el;
            var resolved = new Dictionary<XmlElement, XmlElement>();
            var defs = new List<Def>();
            foreach (var el in elements.Where(e => e.GetAttribute("Abstract") != "True"))
            {
                curDef = el.Name + " " + el["defName"]?.InnerText;
                var type = GenTypes.GetTypeInAnyAssembly(el.Name);
                if (type == null || !typeof(Def).IsAssignableFrom(type)) Log.Error("Unknown def type element <" + el.Name + "> (" + curDef + ")");
                else if (ObjectFromXml(Inherit(el, named, resolved, new HashSet<XmlElement>()), type) is Def def)
                {
                    if (string.IsNullOrEmpty(def.defName)) Log.Error("Def of type " + type.Name + " has no defName");
                    else defs.Add(def);
                }
            }
            curDef = null;
            foreach (var def in defs) GenDefDatabase.AddDef(def);
            DirectXmlCrossRefLoader.ResolveAllWantedCrossReferences();
            foreach (var def in defs)
            {
                try { def.ResolveReferences(); }
                catch (Exception e) { Log.Error("Error in ResolveReferences of " + def.defName + ": " + e); }
            }
        }

        internal static IEnumerable<XmlElement> Elements(XmlNode node) =>
            node?.ChildNodes.OfType<XmlElement>() ?? Enumerable.Empty<XmlElement>();

        private static IEnumerable<string> XmlFiles(string root, string sub)
        {
            string dir = Path.Combine(root ?? "", sub);
            return Directory.Exists(dir) ? Directory.GetFiles(dir, "*.xml", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal) : Enumerable.Empty<string>();
        }

        internal static XmlDocument LoadXml(string file)
        {
            try
            {
                var doc = new XmlDocument();
                doc.Load(file);
                return doc;
            }
            catch (Exception e)
            {
                Log.Error("Could not read XML file " + file + ": " + e.Message);
                return null;
            }
        }

        private static void ApplyPatch(XmlElement op, XmlDocument doc, string file)
        {
            string cls = op.GetAttribute("Class");
            if (cls.StartsWith("Verse.")) cls = cls.Substring("Verse.".Length);
            string xpath = op["xpath"]?.InnerText;
            var targets = new List<XmlNode>();
            try { targets = doc.SelectNodes(xpath ?? "").Cast<XmlNode>().ToList(); }
            catch (Exception e) { Log.Error("Bad xpath in patch " + file + ": " + e.Message); }
            if (targets.Count == 0) Log.Error("Patch operation " + cls + " failed: nothing matches '" + xpath + "' (" + file + ")");
            var values = Elements(op["value"]).ToList();
            foreach (var target in targets)
            {
                // Only Add, Replace and Remove are known here, with an optional Verse. prefix. Any
                // other Class, such as PatchOperationSequence or PatchOperationConditional, which
                // the game runs, logs an error and ends the operation at its first target.
                switch (cls)
                {
                    case "PatchOperationAdd":
                        var before = op["order"]?.InnerText == "Prepend" ? target.FirstChild : null;
                        foreach (var v in values) target.InsertBefore(doc.ImportNode(v, true), before);
                        break;
                    case "PatchOperationReplace":
                        foreach (var v in values) target.ParentNode.InsertBefore(doc.ImportNode(v, true), target);
                        target.ParentNode.RemoveChild(target);
                        break;
                    case "PatchOperationRemove":
                        target.ParentNode.RemoveChild(target);
                        break;
                    default:
                        Log.Error("Unknown patch operation Class=\"" + op.GetAttribute("Class") + "\" in " + file);
                        return;
                }
            }
        }

        private static XmlElement Inherit(XmlElement el, Dictionary<string, XmlElement> named, Dictionary<XmlElement, XmlElement> resolved, HashSet<XmlElement> visiting)
        {
            if (resolved.TryGetValue(el, out var done)) return done;
            string parentName = el.GetAttribute("ParentName");
            var result = el;
            if (parentName != "")
            {
                if (!named.TryGetValue(parentName, out var parent)) Log.Error("Could not find parent node named \"" + parentName + "\" for " + el.Name);
                else if (!visiting.Add(el)) Log.Error("Cyclic ParentName \"" + parentName + "\" for " + el.Name);
                else
                {
                    result = (XmlElement)el.CloneNode(true);
                    Merge(Inherit(parent, named, resolved, visiting), result);
                }
            }
            resolved[el] = result;
            return result;
        }

        /// <summary>Adds to child what it lacks from parent: lists get the parent's items first, nested objects merge.</summary>
        private static void Merge(XmlElement parent, XmlElement child)
        {
            foreach (XmlAttribute a in parent.Attributes)
                if (a.Name != "Name" && a.Name != "ParentName" && a.Name != "Abstract" && !child.HasAttribute(a.Name)) child.SetAttribute(a.Name, a.Value);
            foreach (var p in Elements(parent))
            {
                var c = child[p.Name];
                if (c == null) child.AppendChild(child.OwnerDocument.ImportNode(p, true));
                else if (c.GetAttribute("Inherit") == "False") continue;
                else if (p["li"] != null || c["li"] != null)
                {
                    var first = c.FirstChild;
                    foreach (var li in Elements(p)) c.InsertBefore(c.OwnerDocument.ImportNode(li, true), first);
                }
                else if (Elements(p).Any() && Elements(c).Any()) Merge(p, c);
            }
        }

        internal static FieldInfo FindField(Type type, string name)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (f != null) return f;
            }
            return null;
        }

        /// <summary>A type that reads itself (like StatModifier: a list of &lt;StatName&gt;value&lt;/StatName&gt; instead of li).</summary>
        private static MethodInfo CustomLoader(Type type) =>
            type.GetMethod("LoadDataFromXmlCustom", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(XmlNode) }, null);

        private static object ObjectFromXml(XmlNode node, Type type)
        {
            string cls = node.Attributes?["Class"]?.Value;
            var classType = cls == null ? type : GenTypes.GetTypeInAnyAssembly(cls);
            if (classType == null || !type.IsAssignableFrom(classType))
            {
                Log.Error("Could not find type named " + cls + " (a " + type.Name + ") in " + curDef);
                return null;
            }
            type = classType;
            if (node.Attributes?["IsNull"]?.Value == "True") return null;
            try
            {
                var custom = CustomLoader(type);
                if (custom != null)
                {
                    var obj = Activator.CreateInstance(type, true);
                    custom.Invoke(obj, new object[] { node });
                    return obj;
                }
                if (ParseHelper.HandlesType(type))
                    return type == typeof(string) ? node.InnerText.Replace("\\n", "\n") : ParseHelper.FromString(node.InnerText, type);
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                {
                    var list = (IList)Activator.CreateInstance(type);
                    var itemType = type.GetGenericArguments()[0];
                    foreach (var li in Elements(node))
                    {
                        if (li.Name != "li" && CustomLoader(itemType) == null) Log.Error("List " + node.Name + " has <" + li.Name + "> where <li> is expected in " + curDef);
                        else if (typeof(Def).IsAssignableFrom(itemType)) DirectXmlCrossRefLoader.RegisterListWantsCrossRef(list, itemType, li.InnerText);
                        else list.Add(ObjectFromXml(li, itemType));
                    }
                    return list;
                }
                var result = Activator.CreateInstance(type, true);
                foreach (var child in Elements(node))
                {
                    var field = FindField(type, child.Name);
                    if (field == null) Log.Error("XML error: <" + child.Name + "> doesn't correspond to any field in type " + type.Name + " (" + curDef + ")");
                    else if (typeof(Def).IsAssignableFrom(field.FieldType)) DirectXmlCrossRefLoader.RegisterObjectWantsCrossRef(result, field.Name, child.InnerText);
                    else field.SetValue(result, ObjectFromXml(child, field.FieldType));
                }
                return result;
            }
            catch (Exception e)
            {
                e = e is TargetInvocationException t && t.InnerException != null ? t.InnerException : e;
                Log.Error("XML error: could not read <" + node.Name + "> as " + type.Name + " in " + curDef + ": " + e.Message);
                return null;
            }
        }
    }

    public static class Translator
    {
        private static readonly Dictionary<string, string> keyed = new Dictionary<string, string>();
        private static readonly HashSet<string> reported = new HashSet<string>();

        internal static void Clear()
        {
            keyed.Clear();
            reported.Clear();
        }

        /// <summary>Loads Languages/*/Keyed of a pack; English first, so another language's text wins over it.</summary>
        internal static void LoadKeyed(string rootDir)
        {
            string dir = Path.Combine(rootDir ?? "", "Languages");
            if (!Directory.Exists(dir)) return;
            var languages = Directory.GetDirectories(dir).OrderBy(d => Path.GetFileName(d) == "English" ? 0 : 1).ThenBy(d => d, StringComparer.Ordinal);
            foreach (var lang in languages.Select(l => Path.Combine(l, "Keyed")).Where(Directory.Exists))
                foreach (var file in Directory.GetFiles(lang, "*.xml", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                    foreach (var el in DirectXmlLoader.Elements(DirectXmlLoader.LoadXml(file)?.DocumentElement)) keyed[el.Name] = el.InnerText.Replace("\\n", "\n");
        }

        public static bool CanTranslate(this string key) => key != null && keyed.ContainsKey(key);

        public static string Translate(this string key)
        {
            if (key != null && keyed.TryGetValue(key, out var text)) return text;
            if (reported.Add(key ?? "")) Log.Error("Translation key not found: " + key);
            return key;
        }

        public static string Translate(this string key, params object[] args)
        {
            if (!key.CanTranslate()) return key.Translate();
            string text = keyed[key];
            for (int i = 0; i < (args?.Length ?? 0); i++) text = text.Replace("{" + i + "}", args[i]?.ToString() ?? "");
            return text;
        }
    }

    public static class ContentFinder<T> where T : class
    {
        public static T Get(string itemPath, bool reportFailure = true)
        {
            string key = typeof(T).FullName + ":" + itemPath;
            if (!LoadedModManager.contentCache.TryGetValue(key, out var item))
            {
                // Only Texture2D is found here, and only by checking that a png exists under some
                // pack's Textures folder. The game's ContentFinder also loads other assets such as
                // AudioClip and Shader.
                if (typeof(T) != typeof(Texture2D)) Log.Error("ContentFinder cannot load " + typeof(T).Name);
                else if (LoadedModManager.RunningMods.Any(p => File.Exists(Path.Combine(p.RootDir ?? "", "Textures", itemPath + ".png"))))
                    item = new Texture2D(itemPath);
                LoadedModManager.contentCache[key] = item;
            }
            if (item == null && reportFailure) Log.Error("Could not load " + typeof(T).Name + " at '" + itemPath + "'");
            return item as T;
        }
    }
}
