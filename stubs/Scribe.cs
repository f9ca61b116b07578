// Stand-in for the game's saving system (Verse.Scribe*): real XML files are written and read back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using UnityEngine;

namespace Verse
{
    public interface IExposable { void ExposeData(); }

    public enum LookMode { Undefined, Value, Deep }
    public enum LoadSaveMode { Inactive, Saving, LoadingVars }

    public static class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;
        static XmlDocument doc;
        static readonly Stack<XmlElement> nodes = new Stack<XmlElement>();
        static readonly CultureInfo inv = CultureInfo.InvariantCulture;

        /// <summary>Writes what body exposes into a new XML file under the root element.</summary>
        public static void SaveToFile(string path, string rootName, Action body)
        {
            doc = new XmlDocument();
            XmlElement root = doc.CreateElement(rootName);
            doc.AppendChild(root);
            Run(LoadSaveMode.Saving, root, body);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            doc.Save(path);
        }

        /// <summary>Reads the file and lets body expose its values; returns false when there is no file.</summary>
        public static bool LoadFromFile(string path, Action body)
        {
            if (!File.Exists(path)) return false;
            doc = new XmlDocument();
            doc.Load(path);
            Run(LoadSaveMode.LoadingVars, doc.DocumentElement, body);
            return true;
        }

        static void Run(LoadSaveMode m, XmlElement root, Action body)
        {
            mode = m;
            nodes.Clear();
            nodes.Push(root);
            try { body(); }
            finally { mode = LoadSaveMode.Inactive; nodes.Clear(); }
        }

        internal static XmlElement Current => nodes.Peek();
        internal static XmlElement Write(string label)
        {
            XmlElement e = doc.CreateElement(label);
            Current.AppendChild(e);
            return e;
        }
        internal static XmlElement Find(string label) => Current[label];
        internal static void In(XmlElement e, Action a) { nodes.Push(e); try { a(); } finally { nodes.Pop(); } }

        internal static string ToText(object v)
        {
            switch (v)
            {
                case float f: return f.ToString("R", inv);
                case Vector2 p: return "(" + p.x.ToString("R", inv) + ", " + p.y.ToString("R", inv) + ")";
                case IFormattable f: return f.ToString(null, inv);
                default: return v.ToString();
            }
        }

        internal static object FromText(string s, Type t)
        {
            if (t == typeof(string)) return s;
            if (t == typeof(Vector2))
            {
                string[] parts = s.Trim('(', ')', ' ').Split(',');
                return new Vector2(float.Parse(parts[0], inv), float.Parse(parts[1], inv));
            }
            return Convert.ChangeType(s, t, inv);
        }

        /// <summary>Writes one item: a plain value, a list of values, or a deep IExposable.</summary>
        internal static void WriteItem(XmlElement e, object item, LookMode mode)
        {
            if (item == null) { e.SetAttribute("IsNull", "True"); return; }
            if (item is IExposable x && mode != LookMode.Value)
            {
                e.SetAttribute("Class", item.GetType().FullName);
                In(e, x.ExposeData);
            }
            else if (item is IList list && !(item is string))
                foreach (object o in list) WriteItem((XmlElement)e.AppendChild(doc.CreateElement("li")), o, mode);
            else e.InnerText = ToText(item);
        }

        internal static object ReadItem(XmlElement e, Type t, LookMode mode)
        {
            if (e.GetAttribute("IsNull") == "True") return null;
            if (typeof(IExposable).IsAssignableFrom(t) && mode != LookMode.Value)
            {
                string cls = e.GetAttribute("Class");
                Type real = string.IsNullOrEmpty(cls) ? t : GenTypes.GetTypeInAnyAssembly(cls) ?? t;
                object o = Activator.CreateInstance(real, true);
                In(e, ((IExposable)o).ExposeData);
                return o;
            }
            if (typeof(IList).IsAssignableFrom(t) && t.IsGenericType)
            {
                IList list = (IList)Activator.CreateInstance(t);
                Type itemType = t.GetGenericArguments()[0];
                foreach (XmlElement li in e.ChildNodes) list.Add(ReadItem(li, itemType, mode));
                return list;
            }
            return FromText(e.InnerText, t);
        }
    }

    public static class Scribe_Values
    {
        /// <summary>As in the game, a value equal to its default is not written unless forced, and a
        /// missing node loads as the default.</summary>
        public static void Look<T>(ref T value, string label, T defaultValue = default, bool forceSave = false)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                // A null value is never written here, even when forced. The game writes a null
                // that differs from the default as a node marked IsNull.
                if (value != null && (forceSave || !EqualityComparer<T>.Default.Equals(value, defaultValue)))
                    Scribe.Write(label).InnerText = Scribe.ToText(value);
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlElement e = Scribe.Find(label);
                value = e == null ? defaultValue : (T)Scribe.FromText(e.InnerText, typeof(T));
            }
        }
    }

    public static class Scribe_Deep
    {
        public static void Look<T>(ref T target, string label) where T : IExposable
        {
            if (Scribe.mode == LoadSaveMode.Saving) { if (target != null) Scribe.WriteItem(Scribe.Write(label), target, LookMode.Deep); }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlElement e = Scribe.Find(label);
                target = e == null ? default : (T)Scribe.ReadItem(e, typeof(T), LookMode.Deep);
            }
        }
    }

    /// <summary>A collection missing from the file, or saved as null, loads as null.</summary>
    public static class Scribe_Collections
    {
        static void LookEnumerable<C, T>(ref C items, string label, LookMode mode, Func<C> make, Action<C, T> add) where C : class, IEnumerable<T>
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                XmlElement e = Scribe.Write(label);
                if (items == null) { e.SetAttribute("IsNull", "True"); return; }
                foreach (T item in items) Scribe.WriteItem((XmlElement)e.AppendChild(e.OwnerDocument.CreateElement("li")), item, mode);
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlElement e = Scribe.Find(label);
                if (e == null || e.GetAttribute("IsNull") == "True") { items = null; return; }
                items = make();
                foreach (XmlElement li in e.ChildNodes) add(items, (T)Scribe.ReadItem(li, typeof(T), mode));
            }
        }

        public static void Look<T>(ref List<T> list, string label, LookMode mode = LookMode.Undefined)
            => LookEnumerable<List<T>, T>(ref list, label, mode, () => new List<T>(), (l, t) => l.Add(t));

        public static void Look<T>(ref HashSet<T> set, string label, LookMode mode = LookMode.Undefined)
            => LookEnumerable<HashSet<T>, T>(ref set, label, mode, () => new HashSet<T>(), (s, t) => s.Add(t));

        public static void Look<K, V>(ref Dictionary<K, V> dict, string label, LookMode keyMode, LookMode valueMode)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                XmlElement e = Scribe.Write(label);
                if (dict == null) { e.SetAttribute("IsNull", "True"); return; }
                foreach (KeyValuePair<K, V> kv in dict)
                {
                    // Each entry is saved as an li holding key and value nodes here. The game
                    // saves a dictionary as separate keys and values lists, so the two file
                    // layouts differ.
                    XmlElement li = (XmlElement)e.AppendChild(e.OwnerDocument.CreateElement("li"));
                    Scribe.WriteItem((XmlElement)li.AppendChild(e.OwnerDocument.CreateElement("key")), kv.Key, keyMode);
                    Scribe.WriteItem((XmlElement)li.AppendChild(e.OwnerDocument.CreateElement("value")), kv.Value, valueMode);
                }
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlElement e = Scribe.Find(label);
                if (e == null || e.GetAttribute("IsNull") == "True") { dict = null; return; }
                dict = new Dictionary<K, V>();
                foreach (XmlElement li in e.ChildNodes)
                    dict[(K)Scribe.ReadItem(li["key"], typeof(K), keyMode)] = (V)Scribe.ReadItem(li["value"], typeof(V), valueMode);
            }
        }
    }
}
