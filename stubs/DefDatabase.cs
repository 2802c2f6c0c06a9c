/*
 * STAND-IN for RimWorld's def loading (Verse.DefDatabase, the XML def loader and the Keyed
 * language loader). It reads every Defs xml file the way the game does: the element name is the def
 * class, child elements fill fields, <li> fills lists, a field typed as a Def is matched by
 * defName once all files are read. Keyed/*.xml fills the active language.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Verse
{
    public static class DefDatabase<T> where T : Def
    {
        private static readonly List<T> defs = new List<T>();
        private static readonly Dictionary<string, T> byName = new Dictionary<string, T>();

        public static IEnumerable<T> AllDefs => defs;
        public static List<T> AllDefsListForReading => defs;
        public static int DefCount => defs.Count;

        public static void Add(T def)
        {
            if (byName.TryGetValue(def.defName, out var old)) defs.Remove(old);
            defs.Add(def);
            byName[def.defName] = def;
        }

        public static T GetNamedSilentFail(string defName) => defName != null && byName.TryGetValue(defName, out var d) ? d : null;

        public static T GetNamed(string defName, bool errorOnFail = true)
        {
            var d = GetNamedSilentFail(defName);
            if (d == null && errorOnFail) Log.Error($"Failed to find {typeof(T).Name} named {defName}. There are {defs.Count} defs of this type loaded.");
            return d;
        }

        public static void Clear() { defs.Clear(); byName.Clear(); }
    }

    public static class GenDefDatabase
    {
        /// <summary>Looks a def up in the database of the given def type or of any of its subclasses.</summary>
        public static Def GetDef(Type defType, string defName)
        {
            foreach (var t in DefTypesFor(defType))
            {
                var db = typeof(DefDatabase<>).MakeGenericType(t);
                var d = (Def)db.GetMethod("GetNamedSilentFail").Invoke(null, new object[] { defName });
                if (d != null) return d;
            }
            return null;
        }

        internal static readonly HashSet<Type> loadedTypes = new HashSet<Type>();

        private static IEnumerable<Type> DefTypesFor(Type defType)
        {
            yield return defType;
            foreach (var t in loadedTypes) if (t != defType && defType.IsAssignableFrom(t)) yield return t;
        }

        internal static void AddDef(Def def)
        {
            for (var t = def.GetType(); t != null && typeof(Def).IsAssignableFrom(t) && t != typeof(Def); t = t.BaseType)
            {
                loadedTypes.Add(t);
                typeof(DefDatabase<>).MakeGenericType(t).GetMethod("Add").Invoke(null, new object[] { def });
            }
        }
    }

    public static class DirectXmlLoader
    {
        private class PendingRef { public object owner; public FieldInfo field; public IList list; public int index; public Type type; public string defName; }

        private static readonly List<PendingRef> pending = new List<PendingRef>();

        /// <summary>Loads every xml file under Defs/ in the folder, then resolves cross-references.</summary>
        public static void LoadDefsFrom(string rootDir, ModContentPack mod = null)
        {
            string dir = Path.Combine(rootDir, "Defs");
            if (!Directory.Exists(dir)) return;
            var loaded = new List<Def>();
            foreach (var file in Directory.GetFiles(dir, "*.xml", SearchOption.AllDirectories).OrderBy(f => f))
            {
                var doc = XDocument.Load(file);
                foreach (var e in doc.Root.Elements())
                {
                    var type = GenTypes.GetTypeInAnyAssembly(e.Attribute("Class")?.Value ?? e.Name.LocalName);
                    if (type == null || !typeof(Def).IsAssignableFrom(type))
                    {
                        Log.Error($"Could not find def type {e.Name.LocalName} in {file}");
                        continue;
                    }
                    // Each element becomes a def exactly as written. Name, ParentName and Abstract
                    // attributes are not applied and no XML patches run first, so an abstract
                    // parent is loaded as a def of its own and its children get none of its
                    // fields. RimWorld merges inherited XML and applies patches before it creates
                    // any def.
                    var def = (Def)Fill(Activator.CreateInstance(type), e);
                    def.modContentPack = mod;
                    GenDefDatabase.AddDef(def);
                    loaded.Add(def);
                }
            }
            ResolveReferences();
            foreach (var def in loaded) def.ResolveReferences();
        }

        public static void ResolveReferences()
        {
            foreach (var p in pending)
            {
                var def = GenDefDatabase.GetDef(p.type, p.defName);
                if (def == null) { Log.Error($"Could not resolve cross-reference to {p.type.Name} named {p.defName}"); continue; }
                if (p.list != null) p.list[p.index] = def;
                else p.field.SetValue(p.owner, def);
            }
            pending.Clear();
        }

        private static object Fill(object obj, XElement e)
        {
            foreach (var child in e.Elements())
            {
                var field = obj.GetType().GetField(child.Name.LocalName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (field == null) { Log.Error($"{obj.GetType().Name} has no field {child.Name.LocalName}"); continue; }
                if (typeof(Def).IsAssignableFrom(field.FieldType))
                    pending.Add(new PendingRef { owner = obj, field = field, type = field.FieldType, defName = child.Value.Trim() });
                else
                    field.SetValue(obj, ReadValue(child, field.FieldType));
            }
            return obj;
        }

        private static object ReadValue(XElement e, Type type)
        {
            if (type == typeof(Type)) return GenTypes.GetTypeInAnyAssembly(e.Value.Trim());
            if (type == typeof(string)) return e.Value;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var itemType = type.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(type);
                foreach (var li in e.Elements("li"))
                {
                    if (typeof(Def).IsAssignableFrom(itemType))
                    {
                        list.Add(null);
                        pending.Add(new PendingRef { list = list, index = list.Count - 1, type = itemType, defName = li.Value.Trim() });
                    }
                    else list.Add(ReadValue(li, itemType));
                }
                return list;
            }
            if (type.IsPrimitive || type.IsEnum || type == typeof(decimal) || type == typeof(UnityEngine.Color) || Nullable.GetUnderlyingType(type) != null)
                return Scribe.FromText(e.Value.Trim(), type);
            if (type == typeof(IntRange) || type == typeof(FloatRange))
            {
                var parts = e.Value.Trim().Split('~');
                return type == typeof(IntRange)
                    ? (object)new IntRange(int.Parse(parts[0]), int.Parse(parts[parts.Length - 1]))
                    : new FloatRange(float.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture), float.Parse(parts[parts.Length - 1], System.Globalization.CultureInfo.InvariantCulture));
            }
            var cls = e.Attribute("Class")?.Value;
            var t = cls != null ? GenTypes.GetTypeInAnyAssembly(cls) : type;
            return Fill(Activator.CreateInstance(t), e);
        }

        /// <summary>Loads Languages/&lt;folder&gt;/Keyed/*.xml into the language.</summary>
        public static void LoadKeyedFrom(string rootDir, LoadedLanguage language)
        {
            string dir = Path.Combine(rootDir, "Languages", language.folderName, "Keyed");
            if (!Directory.Exists(dir)) return;
            foreach (var file in Directory.GetFiles(dir, "*.xml", SearchOption.AllDirectories).OrderBy(f => f))
                foreach (var e in XDocument.Load(file).Root.Elements())
                    language.keyedReplacements[e.Name.LocalName] = e.Value.Replace("\\n", "\n");
        }
    }
}
