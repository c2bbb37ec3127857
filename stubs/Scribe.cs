/*
 * Stand-in for the game's saving system: Scribe_Values, Scribe_Defs, Scribe_Deep and
 * Scribe_Collections write to and read from one XML file, in the game's three loading passes
 * (variables, cross-references, post-load init).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace Verse
{
    public interface IExposable
    {
        void ExposeData();
    }

    public interface ILoadReferenceable
    {
        string GetUniqueLoadID();
    }

    public enum LoadSaveMode
    {
        Inactive,
        Saving,
        LoadingVars,
        ResolvingCrossRefs,
        PostLoadInit
    }

    public enum LookMode
    {
        Undefined,
        Value,
        Deep,
        Reference,
        Def
    }

    public static class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;

        private static XmlElement curParent;
        private static readonly Dictionary<string, ILoadReferenceable> loaded = new Dictionary<string, ILoadReferenceable>();

        public static void SaveFile(string path, IExposable root)
        {
            XmlDocument doc = new XmlDocument();
            curParent = (XmlElement)doc.AppendChild(doc.CreateElement("savegame"));
            mode = LoadSaveMode.Saving;
            try
            {
                root.ExposeData();
                doc.Save(path);
            }
            finally
            {
                mode = LoadSaveMode.Inactive;
            }
        }

        public static void LoadFile(string path, IExposable root)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            loaded.Clear();
            try
            {
                foreach (LoadSaveMode pass in new[] { LoadSaveMode.LoadingVars, LoadSaveMode.ResolvingCrossRefs, LoadSaveMode.PostLoadInit })
                {
                    mode = pass;
                    curParent = doc.DocumentElement;
                    root.ExposeData();
                }
            }
            finally
            {
                mode = LoadSaveMode.Inactive;
            }
        }

        internal static XmlElement Node(string label) => mode == LoadSaveMode.Saving
            ? (XmlElement)curParent.AppendChild(curParent.OwnerDocument.CreateElement(label))
            : curParent[label];

        internal static void Write(string label, string text) => Node(label).InnerText = text;

        internal static void Inside(XmlElement node, object obj)
        {
            XmlElement previous = curParent;
            curParent = node;
            try
            {
                ((IExposable)obj).ExposeData();
            }
            finally
            {
                curParent = previous;
            }
        }

        internal static void SaveDeep(XmlElement node, object obj, Type declared)
        {
            if (obj.GetType() != declared)
            {
                node.SetAttribute("Class", obj.GetType().FullName);
            }

            Inside(node, obj);
        }

        internal static object LoadDeep(XmlElement node, Type declared, object[] ctorArgs)
        {
            Type type = node.HasAttribute("Class") ? LoadedModManager.TypeByName(node.GetAttribute("Class")) : declared;
            object obj = Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, ctorArgs, null);
            Inside(node, obj);
            if (obj is ILoadReferenceable referenceable)
            {
                loaded[referenceable.GetUniqueLoadID()] = referenceable;
            }

            return obj;
        }

        internal static string ToText(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);

        internal static object FromText(string text, Type type)
        {
            if (type == typeof(IntVec3))
            {
                int[] n = text.Trim('(', ')').Split(',').Select(int.Parse).ToArray();
                return new IntVec3(n[0], n[1], n[2]);
            }

            return type.IsEnum ? Enum.Parse(type, text) : Convert.ChangeType(text, Nullable.GetUnderlyingType(type) ?? type, CultureInfo.InvariantCulture);
        }

        internal static object Referenced(string id) => loaded.TryGetValue(id, out ILoadReferenceable obj) ? obj : null;
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default, bool forceSave = false)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (value != null && (forceSave || !Equals(value, defaultValue)))
                {
                    Scribe.Write(label, Scribe.ToText(value));
                }
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlElement node = Scribe.Node(label);
                value = node == null ? defaultValue : (T)Scribe.FromText(node.InnerText, typeof(T));
            }
        }
    }

    public static class Scribe_Defs
    {
        public static void Look<T>(ref T value, string label) where T : Def
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (value != null)
                {
                    Scribe.Write(label, value.defName);
                }
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlElement node = Scribe.Node(label);
                value = node == null ? null : DefDatabase<T>.GetNamedSilentFail(node.InnerText);
            }
        }
    }

    public static class Scribe_Deep
    {
        public static void Look<T>(ref T target, string label, params object[] ctorArgs)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (target != null)
                {
                    Scribe.SaveDeep(Scribe.Node(label), target, typeof(T));
                }

                return;
            }

            XmlElement node = Scribe.Node(label);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                target = node == null ? default : (T)Scribe.LoadDeep(node, typeof(T), ctorArgs);
            }
            else if (node != null && target != null)
            {
                Scribe.Inside(node, target);
            }
        }
    }

    public static class Scribe_Collections
    {
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode = LookMode.Undefined, params object[] ctorArgs)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (list == null)
                {
                    return;
                }

                XmlElement node = Scribe.Node(label);
                foreach (T item in list)
                {
                    XmlElement li = (XmlElement)node.AppendChild(node.OwnerDocument.CreateElement("li"));
                    switch (lookMode)
                    {
                        case LookMode.Deep:
                            Scribe.SaveDeep(li, item, typeof(T));
                            break;
                        case LookMode.Reference:
                            li.InnerText = ((ILoadReferenceable)item).GetUniqueLoadID();
                            break;
                        case LookMode.Def:
                            li.InnerText = ((Def)(object)item).defName;
                            break;
                        // An Undefined look mode ends up here in this stub, so every item is saved
                        // as plain text; the game first picks a look mode from the type of T and
                        // reports an error when it cannot.
                        default:
                            li.InnerText = Scribe.ToText(item);
                            break;
                    }
                }

                return;
            }

            XmlElement saved = Scribe.Node(label);
            List<XmlElement> items = saved?.ChildNodes.OfType<XmlElement>().ToList();
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                list = items?.Select(li => lookMode switch
                {
                    LookMode.Deep => (T)Scribe.LoadDeep(li, typeof(T), ctorArgs),
                    LookMode.Reference => default,
                    LookMode.Def => (T)(object)LoadedModManager.FindDef(typeof(T), li.InnerText, false),
                    _ => (T)Scribe.FromText(li.InnerText, typeof(T))
                }).Where(item => lookMode != LookMode.Reference).ToList();
            }
            else if (items != null && lookMode == LookMode.Reference && Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
            {
                list = items.Select(li => (T)Scribe.Referenced(li.InnerText)).Where(item => item != null).ToList();
            }
            else if (items != null && lookMode == LookMode.Deep && list != null)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    Scribe.Inside(items[i], list[i]);
                }
            }
        }

        public static void Look<T>(ref HashSet<T> set, string label, LookMode lookMode = LookMode.Undefined)
        {
            List<T> list = set?.ToList();
            Look(ref list, label, lookMode);
            if (Scribe.mode != LoadSaveMode.Saving)
            {
                set = list == null ? null : new HashSet<T>(list);
            }
        }
    }
}
