/*
 * STAND-IN for RimWorld's save system (Verse.Scribe*): writes and reads an XML file. Loading runs
 * the caller's ExposeData three times, as the game does: LoadingVars, ResolvingCrossRefs (refs are
 * matched by load ID against things on the maps and factions) and PostLoadInit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using RimWorld;

namespace Verse
{
    public enum LoadSaveMode { Inactive, Saving, LoadingVars, ResolvingCrossRefs, PostLoadInit }
    public enum LookMode { Undefined, Value, Deep, Reference, Def }

    public class ScribeSaver
    {
        internal XDocument doc;
        internal string path;
        public void InitSaving(string path, string rootName)
        {
            this.path = path;
            doc = new XDocument(new XElement(rootName));
            Scribe.mode = LoadSaveMode.Saving;
            Scribe.cur = doc.Root;
        }
        public void FinalizeSaving()
        {
            doc.Save(path);
            Scribe.mode = LoadSaveMode.Inactive;
            Scribe.cur = null;
        }
    }

    public class ScribeLoader
    {
        internal XDocument doc;
        public void InitLoading(string path)
        {
            doc = XDocument.Load(path);
            Scribe.mode = LoadSaveMode.LoadingVars;
            Scribe.cur = doc.Root;
        }
        public void FinalizeLoading()
        {
            Scribe.mode = LoadSaveMode.Inactive;
            Scribe.cur = null;
        }
    }

    public static class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;
        public static ScribeSaver saver = new ScribeSaver();
        public static ScribeLoader loader = new ScribeLoader();
        internal static XElement cur;

        public static void SaveToFile(string path, string rootName, Action expose)
        {
            saver.InitSaving(path, rootName);
            try { expose(); }
            finally { saver.FinalizeSaving(); }
        }

        /// <summary>Runs expose once per loading pass with the file's root as the current node.</summary>
        public static void LoadFromFile(string path, Action expose)
        {
            loader.InitLoading(path);
            try
            {
                foreach (var pass in new[] { LoadSaveMode.LoadingVars, LoadSaveMode.ResolvingCrossRefs, LoadSaveMode.PostLoadInit })
                {
                    mode = pass;
                    cur = loader.doc.Root;
                    expose();
                }
            }
            finally { loader.FinalizeLoading(); }
        }

        public static bool EnterNode(string name)
        {
            if (mode == LoadSaveMode.Saving)
            {
                var e = new XElement(name);
                cur.Add(e);
                cur = e;
                return true;
            }
            var child = cur?.Element(name);
            if (child == null) return false;
            cur = child;
            return true;
        }

        public static void ExitNode() { cur = cur.Parent; }

        internal static void EnterElement(XElement e) { cur = e; }

        internal static string ToText(object value)
        {
            if (value == null) return null;
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }

        internal static object FromText(string text, Type type)
        {
            var t = Nullable.GetUnderlyingType(type) ?? type;
            if (t == typeof(string)) return text;
            if (t.IsEnum) return Enum.Parse(t, text);
            if (t == typeof(bool)) return bool.Parse(text);
            if (t == typeof(UnityEngine.Color))
            {
                var parts = text.Trim('(', ')').Replace("RGBA", "").Trim('(', ')').Split(',').Select(s => float.Parse(s.Trim(), CultureInfo.InvariantCulture)).ToArray();
                return new UnityEngine.Color(parts[0], parts[1], parts[2], parts.Length > 3 ? parts[3] : 1f);
            }
            return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
        }

        internal static string ColorText(object value) => value is UnityEngine.Color c ? string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2}, {3})", c.r, c.g, c.b, c.a) : ToText(value);

        internal static IEnumerable<ILoadReferenceable> AllReferenceables()
        {
            if (Find.FactionManager != null) foreach (var f in Find.FactionManager.AllFactions) yield return f;
            foreach (var m in Find.Maps) foreach (var t in m.listerThings.AllThings) yield return t;
        }

        internal static object MakeDeep(XElement node, Type type, object[] ctorArgs)
        {
            var cls = node.Attribute("Class")?.Value;
            var t = cls != null ? GenTypes.GetTypeInAnyAssembly(cls) ?? type : type;
            var obj = ctorArgs != null && ctorArgs.Length > 0 ? Activator.CreateInstance(t, ctorArgs) : Activator.CreateInstance(t, true);
            var prev = cur;
            cur = node;
            ((IExposable)obj).ExposeData();
            cur = prev;
            return obj;
        }

        internal static void ExposeIn(XElement node, IExposable obj)
        {
            var prev = cur;
            cur = node;
            obj.ExposeData();
            cur = prev;
        }
    }

    public static class GenTypes
    {
        public static Type GetTypeInAnyAssembly(string name)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                var t = asm.GetType(name, false);
                if (t != null) return t;
            }
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = asm.GetTypes(); } catch { continue; }
                var t = types.FirstOrDefault(x => x.Name == name);
                if (t != null) return t;
            }
            return null;
        }
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default(T), bool forceSave = false)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (forceSave || !EqualityComparer<T>.Default.Equals(value, defaultValue))
                    Scribe.cur.Add(new XElement(label, Scribe.ColorText(value) ?? ""));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                var e = Scribe.cur?.Element(label);
                value = e == null ? defaultValue : (T)Scribe.FromText(e.Value, typeof(T));
            }
        }
    }

    public static class Scribe_Defs
    {
        public static void Look<T>(ref T value, string label) where T : Def
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (value != null) Scribe.cur.Add(new XElement(label, value.defName));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                var e = Scribe.cur?.Element(label);
                value = e == null ? null : (T)GenDefDatabase.GetDef(typeof(T), e.Value);
            }
        }
    }

    public static class Scribe_References
    {
        public static void Look<T>(ref T refee, string label, bool saveDestroyedThings = false) where T : ILoadReferenceable
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (refee != null) Scribe.cur.Add(new XElement(label, refee.GetUniqueLoadID()));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                refee = default(T);
            }
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
            {
                var id = Scribe.cur?.Element(label)?.Value;
                // Matches only factions and things on maps, and ignores saveDestroyedThings. The
                // game looks a reference up among all objects registered while loading, and saves
                // a destroyed thing as null unless that flag is set.
                refee = id == null ? default(T) : Scribe.AllReferenceables().OfType<T>().FirstOrDefault(r => r.GetUniqueLoadID() == id);
            }
        }
    }

    public static class Scribe_Deep
    {
        public static void Look<T>(ref T target, string label, params object[] ctorArgs)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (target == null) return;
                var e = new XElement(label);
                if (target.GetType() != typeof(T)) e.SetAttributeValue("Class", target.GetType().FullName);
                Scribe.cur.Add(e);
                Scribe.ExposeIn(e, (IExposable)target);
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                var e = Scribe.cur?.Element(label);
                target = e == null ? default(T) : (T)Scribe.MakeDeep(e, typeof(T), ctorArgs);
            }
            else if (Scribe.mode != LoadSaveMode.Inactive && target != null)
            {
                var e = Scribe.cur?.Element(label);
                if (e != null) Scribe.ExposeIn(e, (IExposable)target);
            }
        }
    }

    public static class Scribe_Collections
    {
        private static void SaveItem<T>(XElement parent, T item, LookMode mode)
        {
            var li = new XElement("li");
            parent.Add(li);
            if (mode == LookMode.Deep && item != null)
            {
                if (item.GetType() != typeof(T)) li.SetAttributeValue("Class", item.GetType().FullName);
                Scribe.ExposeIn(li, (IExposable)item);
            }
            else if (item is Def d) li.Value = d.defName;
            else if (item is ILoadReferenceable r) li.Value = r.GetUniqueLoadID();
            else li.Value = Scribe.ColorText(item) ?? "";
        }

        private static T LoadItem<T>(XElement li, LookMode mode, object[] ctorArgs = null)
        {
            if (mode == LookMode.Deep) return (T)Scribe.MakeDeep(li, typeof(T), ctorArgs);
            if (typeof(Def).IsAssignableFrom(typeof(T))) return (T)(object)GenDefDatabase.GetDef(typeof(T), li.Value);
            return (T)Scribe.FromText(li.Value, typeof(T));
        }

        public static void Look<T>(ref List<T> list, string label, LookMode lookMode = LookMode.Undefined, params object[] ctorArgs)
        {
            if (lookMode == LookMode.Undefined) lookMode = typeof(IExposable).IsAssignableFrom(typeof(T)) ? LookMode.Deep : LookMode.Value;
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (list == null) return;
                var e = new XElement(label);
                Scribe.cur.Add(e);
                foreach (var item in list) SaveItem(e, item, lookMode);
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                var e = Scribe.cur?.Element(label);
                list = e == null ? null : e.Elements("li").Select(li => LoadItem<T>(li, lookMode, ctorArgs)).ToList();
            }
            else if (Scribe.mode != LoadSaveMode.Inactive && list != null && lookMode == LookMode.Deep)
            {
                var lis = Scribe.cur?.Element(label)?.Elements("li").ToList();
                if (lis == null) return;
                for (int i = 0; i < Math.Min(lis.Count, list.Count); i++) Scribe.ExposeIn(lis[i], (IExposable)list[i]);
            }
        }

        public static void Look<T>(ref HashSet<T> set, string label, LookMode lookMode = LookMode.Undefined)
        {
            var list = set?.ToList();
            Look(ref list, label, lookMode);
            if (Scribe.mode == LoadSaveMode.LoadingVars) set = list == null ? null : new HashSet<T>(list);
        }

        /// <summary>
        /// Works only in Saving and LoadingVars, so Deep values get no later passes and references
        /// are not resolved, unlike the game, which runs dictionaries through every loading pass.
        /// </summary>
        public static void Look<K, V>(ref Dictionary<K, V> dict, string label, LookMode keyLookMode = LookMode.Undefined, LookMode valueLookMode = LookMode.Undefined)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (dict == null) return;
                var keys = dict.Keys.ToList();
                var values = dict.Values.ToList();
                Scribe.EnterNode(label);
                Look(ref keys, "keys", keyLookMode);
                Look(ref values, "values", valueLookMode);
                Scribe.ExitNode();
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                if (!Scribe.EnterNode(label)) { dict = null; return; }
                List<K> keys = null; List<V> values = null;
                Look(ref keys, "keys", keyLookMode);
                Look(ref values, "values", valueLookMode);
                Scribe.ExitNode();
                dict = new Dictionary<K, V>();
                for (int i = 0; i < Math.Min(keys?.Count ?? 0, values?.Count ?? 0); i++) dict[keys[i]] = values[i];
            }
        }
    }
}
