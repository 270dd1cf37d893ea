// Stand-in of the game (RimWorld/Verse) for running the mod here: saving and loading (Scribe) as plain, indented UTF-8 XML.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;

namespace Verse
{
    public enum LoadSaveMode { Inactive, Saving, LoadingVars, ResolvingCrossRefs, PostLoadInit }

    /// <summary>
    /// This stub has only these five look modes, while the game's enum also has modes for target
    /// infos and body parts.
    /// </summary>
    public enum LookMode { Undefined, Value, Deep, Reference, Def }

    public static class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;
        public static ScribeSaver saver = new ScribeSaver();
        public static ScribeLoader loader = new ScribeLoader();

        /// <summary>The element being written (saving) or read (loading).</summary>
        internal static XmlNode curNode;

        internal static void Reset()
        {
            mode = LoadSaveMode.Inactive;
            curNode = null;
            loader.Clear();
        }

        internal static bool IsNullNode(XmlNode node) => node.Attributes?["IsNull"]?.Value == "True";

        // ---- writing, under curNode ----

        internal static XmlElement AddElement(string label, string text = null)
        {
            var el = (curNode.OwnerDocument ?? (XmlDocument)curNode).CreateElement(label);
            if (text != null) el.InnerText = text;
            curNode.AppendChild(el);
            return el;
        }

        internal static void WriteNull(string label) => AddElement(label).SetAttribute("IsNull", "True");

        internal static void WriteItem(string label, object item, LookMode lookMode)
        {
            if (lookMode == LookMode.Deep) WriteDeep(label, item);
            else if (lookMode == LookMode.Def) AddElement(label, (item as Def)?.defName ?? "null");
            else if (lookMode == LookMode.Reference) AddElement(label, (item as ILoadReferenceable)?.GetUniqueLoadID() ?? "null");
            else if (item == null) WriteNull(label);
            else AddElement(label, ParseHelper.ToText(item));
        }

        internal static void WriteDeep(string label, object item)
        {
            if (item == null) { WriteNull(label); return; }
            if (!(item is IExposable exposable))
            {
                Log.Error("Cannot save " + item.GetType() + " deep as " + label + ": it is not IExposable");
                return;
            }
            var el = AddElement(label);
            el.SetAttribute("Class", item.GetType().FullName);
            var parent = curNode;
            curNode = el;
            try { exposable.ExposeData(); }
            finally { curNode = parent; }
        }

        // ---- reading one node ----

        internal static object ReadItem(XmlNode node, Type type, LookMode lookMode, object[] ctorArgs)
        {
            return lookMode == LookMode.Deep ? ReadDeep(node, type, ctorArgs)
                : lookMode == LookMode.Def ? ReadDef(node, type)
                : lookMode == LookMode.Reference ? ReadReference(node, type)
                : ReadValue(node, type);
        }

        internal static object ReadValue(XmlNode node, Type type)
        {
            if (IsNullNode(node)) return null;
            try { return ParseHelper.FromString(node.InnerText, type); }
            catch (Exception e)
            {
                Log.Error("Could not load value " + node.Name + " (" + node.InnerText + ") as " + type.Name + ": " + e.Message);
                return null;
            }
        }

        internal static Def ReadDef(XmlNode node, Type defType)
        {
            string name = node.InnerText.Trim();
            if (name == "null" || name == "" || IsNullNode(node)) return null;
            var def = GenDefDatabase.GetDef(defType, name, false);
            if (def == null) Log.Error("Could not load reference to " + defType.Name + " named " + name);
            return def;
        }

        internal static object ReadReference(XmlNode node, Type type)
        {
            string id = node.InnerText.Trim();
            if (id == "null" || id == "" || IsNullNode(node)) return null;
            if (loader.loadedObjects.TryGetValue(id, out var obj) && type.IsInstanceOfType(obj)) return obj;
            Log.Error("Could not resolve reference to " + type.Name + " with loadID " + id);
            return null;
        }

        internal static object ReadDeep(XmlNode node, Type type, object[] ctorArgs)
        {
            if (IsNullNode(node)) return null;
            string cls = node.Attributes?["Class"]?.Value;
            if (cls != null) type = GenTypes.GetTypeInAnyAssembly(cls);
            IExposable obj = null;
            try
            {
                obj = (IExposable)Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                    ctorArgs != null && ctorArgs.Length > 0 ? ctorArgs : null, null);
            }
            catch (Exception e) { Log.Error("Could not create " + (type?.ToString() ?? cls) + " to load " + node.Name + ": " + (e.InnerException ?? e).Message); }
            if (obj == null) return null;
            loader.created.Add((obj, node));
            var parent = curNode;
            curNode = node;
            try { obj.ExposeData(); }
            finally { curNode = parent; }
            if (obj is ILoadReferenceable referenceable)
            {
                string id = referenceable.GetUniqueLoadID();
                if (id != null) loader.loadedObjects[id] = referenceable;
            }
            return obj;
        }

        internal static LookMode InferLookMode(Type type)
        {
            if (typeof(Def).IsAssignableFrom(type)) return LookMode.Def;
            if (ParseHelper.HandlesType(type)) return LookMode.Value;
            if (typeof(IExposable).IsAssignableFrom(type)) return LookMode.Deep;
            if (typeof(ILoadReferenceable).IsAssignableFrom(type)) return LookMode.Reference;
            Log.Error("No LookMode for " + type);
            return LookMode.Value;
        }

        internal static IEnumerable<XmlElement> Items(XmlNode node) => DirectXmlLoader.Elements(node).Where(e => e.Name == "li");
    }

    public class ScribeSaver
    {
        private XmlDocument doc;
        private string path;

        public void InitSaving(string filePath, string documentElementName)
        {
            if (Scribe.mode != LoadSaveMode.Inactive) Log.Error("InitSaving called while Scribe mode is " + Scribe.mode);
            Scribe.Reset();
            doc = new XmlDocument();
            path = filePath;
            Scribe.curNode = doc.AppendChild(doc.CreateElement(documentElementName));
            Scribe.mode = LoadSaveMode.Saving;
        }

        public void FinalizeSaving()
        {
            try
            {
                string dir = Path.GetDirectoryName(Path.GetFullPath(path));
                Directory.CreateDirectory(dir);
                var settings = new XmlWriterSettings { Indent = true, IndentChars = "  ", Encoding = new UTF8Encoding(false) };
                using (var writer = XmlWriter.Create(path, settings)) doc.Save(writer);
            }
            finally
            {
                doc = null;
                Scribe.Reset();
            }
        }
    }

    public class ScribeLoader
    {
        internal readonly List<(IExposable obj, XmlNode node)> created = new List<(IExposable, XmlNode)>();
        internal readonly Dictionary<string, ILoadReferenceable> loadedObjects = new Dictionary<string, ILoadReferenceable>();

        internal void Clear()
        {
            created.Clear();
            loadedObjects.Clear();
        }

        public void InitLoading(string filePath)
        {
            if (Scribe.mode != LoadSaveMode.Inactive) Log.Error("InitLoading called while Scribe mode is " + Scribe.mode);
            Scribe.Reset();
            var doc = new XmlDocument();
            doc.Load(filePath);
            Scribe.curNode = doc.DocumentElement;
            Scribe.mode = LoadSaveMode.LoadingVars;
        }

        /// <summary>Runs ExposeData again on every object created while loading: once to resolve references, once for post-load init.</summary>
        public void FinalizeLoading()
        {
            try
            {
                foreach (var pass in new[] { LoadSaveMode.ResolvingCrossRefs, LoadSaveMode.PostLoadInit })
                {
                    Scribe.mode = pass;
                    foreach (var (obj, node) in created.ToList())
                    {
                        Scribe.curNode = node;
                        try { obj.ExposeData(); }
                        catch (Exception e) { Log.Error("Exception in " + pass + " of " + obj.GetType().Name + ": " + e); }
                    }
                }
            }
            finally { Scribe.Reset(); }
        }
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default, bool forceSave = false)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (forceSave || !EqualityComparer<T>.Default.Equals(value, defaultValue)) Scribe.WriteItem(label, value, LookMode.Value);
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                var node = Scribe.curNode[label];
                value = node == null ? defaultValue : Scribe.ReadValue(node, typeof(T)) is T v ? v : default;
            }
        }
    }

    public static class Scribe_Defs
    {
        public static void Look<T>(ref T value, string label) where T : Def
        {
            if (Scribe.mode == LoadSaveMode.Saving) Scribe.WriteItem(label, value, LookMode.Def);
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                var node = Scribe.curNode[label];
                value = node == null ? null : (T)Scribe.ReadDef(node, typeof(T));
            }
        }
    }

    public static class Scribe_References
    {
        public static void Look<T>(ref T refee, string label) where T : ILoadReferenceable
        {
            if (Scribe.mode == LoadSaveMode.Saving) Scribe.WriteItem(label, refee, LookMode.Reference);
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
            {
                var node = Scribe.curNode[label];
                refee = node == null ? default : Scribe.ReadReference(node, typeof(T)) is T r ? r : default;
            }
        }
    }

    public static class Scribe_Deep
    {
        public static void Look<T>(ref T target, string label, params object[] ctorArgs)
        {
            if (Scribe.mode == LoadSaveMode.Saving) Scribe.WriteDeep(label, target);
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                var node = Scribe.curNode[label];
                target = node == null ? default : Scribe.ReadDeep(node, typeof(T), ctorArgs) is T t ? t : default;
            }
        }
    }

    public static class Scribe_Collections
    {
        /// <summary>Reference collections load in ResolvingCrossRefs (when every object exists), the others in LoadingVars.</summary>
        private static bool IsLoadPass(params LookMode[] modes) =>
            Scribe.mode == (modes.Contains(LookMode.Reference) ? LoadSaveMode.ResolvingCrossRefs : LoadSaveMode.LoadingVars);

        public static void Look<T>(ref List<T> list, string label, LookMode lookMode = LookMode.Undefined, params object[] ctorArgs)
        {
            if (lookMode == LookMode.Undefined) lookMode = Scribe.InferLookMode(typeof(T));
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (list == null) { Scribe.WriteNull(label); return; }
                var parent = Scribe.curNode;
                Scribe.curNode = Scribe.AddElement(label);
                try { foreach (var item in list) Scribe.WriteItem("li", item, lookMode); }
                finally { Scribe.curNode = parent; }
            }
            else if (IsLoadPass(lookMode))
            {
                var node = Scribe.curNode[label];
                if (node == null || Scribe.IsNullNode(node)) { list = null; return; }
                list = new List<T>();
                foreach (var li in Scribe.Items(node))
                    list.Add(Scribe.ReadItem(li, typeof(T), lookMode, ctorArgs) is T item ? item : default);
            }
        }

        public static void Look<K, V>(ref Dictionary<K, V> dict, string label, LookMode keyLookMode, LookMode valueLookMode)
        {
            if (keyLookMode == LookMode.Undefined) keyLookMode = Scribe.InferLookMode(typeof(K));
            if (valueLookMode == LookMode.Undefined) valueLookMode = Scribe.InferLookMode(typeof(V));
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (dict == null) { Scribe.WriteNull(label); return; }
                var parent = Scribe.curNode;
                Scribe.curNode = Scribe.AddElement(label);
                try
                {
                    var keys = Scribe.AddElement("keys");
                    var values = Scribe.AddElement("values");
                    foreach (var pair in dict)
                    {
                        Scribe.curNode = keys;
                        Scribe.WriteItem("li", pair.Key, keyLookMode);
                        Scribe.curNode = values;
                        Scribe.WriteItem("li", pair.Value, valueLookMode);
                    }
                }
                finally { Scribe.curNode = parent; }
            }
            else if (IsLoadPass(keyLookMode, valueLookMode))
            {
                var node = Scribe.curNode[label];
                if (node == null || Scribe.IsNullNode(node)) { dict = null; return; }
                var keys = Scribe.Items(node["keys"]).ToList();
                var values = Scribe.Items(node["values"]).ToList();
                if (keys.Count != values.Count) Log.Error("Dictionary " + label + " has " + keys.Count + " keys but " + values.Count + " values");
                dict = new Dictionary<K, V>();
                for (int i = 0; i < Math.Min(keys.Count, values.Count); i++)
                {
                    if (!(Scribe.ReadItem(keys[i], typeof(K), keyLookMode, null) is K key)) continue;
                    dict[key] = Scribe.ReadItem(values[i], typeof(V), valueLookMode, null) is V value ? value : default;
                }
            }
        }
    }
}
