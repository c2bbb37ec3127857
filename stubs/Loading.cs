/*
 * Stand-in for the host's part of loading mods: About.xml, the mod's assembly and its Mod class
 * with saved settings, Patches/ applied to the def XML, defs made from XML by reflection (with
 * Name/ParentName inheritance and cross-references), keyed texts, DefOf fields, and the
 * [StaticConstructorOnStartup] classes. The game's own defs and texts are embedded from Core/.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public class ModContentPack
    {
        public string RootDir;
        public string PackageId;
        public string Name;
        public List<Assembly> assemblies = new List<Assembly>();
    }

    public class ModMetaData
    {
        public string PackageId;
        public string Name;
    }

    public class Mod
    {
        private ModSettings modSettings;

        public ModContentPack Content { get; }

        public Mod(ModContentPack content)
        {
            Content = content;
        }

        private string SettingsPath => Path.Combine(LoadedModManager.SettingsFolder, "Mod_" + Content.PackageId + "_" + GetType().Name + ".xml");

        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings == null)
            {
                modSettings = new T();
                if (File.Exists(SettingsPath))
                {
                    Scribe.LoadFile(SettingsPath, modSettings);
                }
            }

            return (T)modSettings;
        }

        public void WriteSettings()
        {
            if (modSettings != null)
            {
                Directory.CreateDirectory(LoadedModManager.SettingsFolder);
                Scribe.SaveFile(SettingsPath, modSettings);
            }
        }

        public virtual void DoSettingsWindowContents(Rect inRect)
        {
        }

        public virtual string SettingsCategory() => "";
    }

    public class ModSettings : IExposable
    {
        public virtual void ExposeData()
        {
        }
    }

    public static class ModLister
    {
        internal static readonly List<ModMetaData> Active = new List<ModMetaData>();

        public static ModMetaData GetActiveModWithIdentifier(string identifier) =>
            Active.FirstOrDefault(m => string.Equals(m.PackageId, identifier, StringComparison.OrdinalIgnoreCase));
    }

    public static class DirectXmlCrossRefLoader
    {
        private static readonly List<Action> pending = new List<Action>();

        public static void RegisterObjectWantsCrossRef(object wanter, string fieldName, string targetDefName)
        {
            FieldInfo field = wanter.GetType().GetField(fieldName, LoadedModManager.AnyInstance);
            pending.Add(() => field.SetValue(wanter, LoadedModManager.FindDef(field.FieldType, targetDefName, true)));
        }

        internal static void RegisterListWantsCrossRef(IList list, Type defType, string targetDefName)
        {
            pending.Add(() => list.Add(LoadedModManager.FindDef(defType, targetDefName, true)));
        }

        internal static void ResolveAll()
        {
            pending.ForEach(a => a());
            pending.Clear();
        }
    }

    public static class LoadedModManager
    {
        internal const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private static readonly List<Mod> mods = new List<Mod>();
        private static readonly List<Type> defTypesLoaded = new List<Type>();
        private static List<Assembly> assemblies = new List<Assembly>();

        public static string SettingsFolder { get; private set; }

        public static List<ModContentPack> RunningMods { get; } = new List<ModContentPack>();

        public static T GetMod<T>() where T : Mod => mods.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Starts the game's loading with these mod folders active, in order; settings files are read
        /// from and written to settingsFolder. Calling it again is a new start, except that a static
        /// constructor already run in this process does not run again.
        /// </summary>
        public static void LoadAllPlayData(string settingsFolder, params string[] modFolders)
        {
            SettingsFolder = settingsFolder;
            mods.Clear();
            RunningMods.Clear();
            ModLister.Active.Clear();
            Translator.Keyed.Clear();
            foreach (Type t in defTypesLoaded)
            {
                typeof(DefDatabase<>).MakeGenericType(t).GetMethod("Clear").Invoke(null, null);
            }

            assemblies = new List<Assembly> { typeof(Def).Assembly };
            foreach (string folder in modFolders)
            {
                XmlDocument about = new XmlDocument();
                about.Load(Path.Combine(folder, "About", "About.xml"));
                ModContentPack pack = new ModContentPack
                {
                    RootDir = folder,
                    PackageId = about.DocumentElement["packageId"].InnerText,
                    Name = about.DocumentElement["name"]?.InnerText
                };
                string assemblyFolder = Path.Combine(folder, "Assemblies");
                if (Directory.Exists(assemblyFolder))
                {
                    pack.assemblies = Directory.GetFiles(assemblyFolder, "*.dll").Select(LoadAssembly).ToList();
                }

                RunningMods.Add(pack);
                ModLister.Active.Add(new ModMetaData { PackageId = pack.PackageId, Name = pack.Name });
                assemblies.AddRange(pack.assemblies);
            }

            foreach (ModContentPack pack in RunningMods)
            {
                foreach (Type t in pack.assemblies.SelectMany(a => a.GetTypes()).Where(t => typeof(Mod).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    mods.Add((Mod)Activator.CreateInstance(t, pack));
                }
            }

            LoadDefs();
            LoadKeyed(ReadCore("Keyed"));
            // Only the English keyed files are read, whatever language is chosen; the game reads
            // the active language's files and falls back to English.
            foreach (string file in RunningMods.SelectMany(p => FilesIn(p.RootDir, "Languages/English/Keyed")))
            {
                LoadKeyed(Read(file));
            }

            foreach (ThingDef def in DefDatabase<ThingDef>.AllDefs.Where(d => d.graphicData != null))
            {
                _ = def.graphic;
            }

            foreach (Type t in AllTypes.Where(t => t.IsDefined(typeof(DefOf))))
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Static | BindingFlags.Public))
                {
                    f.SetValue(null, FindDef(f.FieldType, f.Name, true));
                }
            }

            foreach (Type t in AllTypes.Where(t => t.IsDefined(typeof(StaticConstructorOnStartup))))
            {
                RuntimeHelpers.RunClassConstructor(t.TypeHandle);
            }
        }

        /// <summary>The mod folder that holds the running program, found upward by its About/About.xml.</summary>
        public static string RunningProgramModFolder()
        {
            DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "About", "About.xml")))
            {
                dir = dir.Parent ?? throw new DirectoryNotFoundException("No mod folder above " + AppContext.BaseDirectory);
            }

            return dir.FullName;
        }

        private static Assembly LoadAssembly(string path)
        {
            AssemblyName name = AssemblyName.GetAssemblyName(path);
            try
            {
                return Assembly.Load(name);
            }
            catch (FileNotFoundException)
            {
                return Assembly.LoadFrom(path);
            }
        }

        private static IEnumerable<Type> AllTypes => assemblies.SelectMany(a => a.GetTypes());

        internal static Type TypeByName(string name)
        {
            name = name.Trim();
            Type type = AllTypes.FirstOrDefault(t => t.FullName == name) ??
                        AllTypes.FirstOrDefault(t => t.Name == name && (t.Namespace == "Verse" || t.Namespace == "RimWorld" || !typeof(Def).Assembly.Equals(t.Assembly)));
            if (type == null)
            {
                Log.Error("Could not find a type named " + name);
            }

            return type;
        }

        internal static Def FindDef(Type defType, string defName, bool errorOnFail)
        {
            Def def = (Def)typeof(DefDatabase<>).MakeGenericType(defType).GetMethod("GetNamedSilentFail").Invoke(null, new object[] { defName.Trim() });
            if (def == null && errorOnFail)
            {
                Log.Error("Could not resolve cross-reference to " + defType.Name + " named " + defName);
            }

            return def;
        }

        private static IEnumerable<string> FilesIn(string root, string sub)
        {
            string dir = Path.Combine(root, sub);
            return Directory.Exists(dir) ? Directory.GetFiles(dir, "*.xml", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal) : Enumerable.Empty<string>();
        }

        private static XmlDocument Read(string file)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            return doc;
        }

        private static XmlDocument ReadCore(string name)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(typeof(Def).Assembly.GetManifestResourceStream("Core." + name + ".xml"));
            return doc;
        }

        private static void LoadKeyed(XmlDocument doc)
        {
            foreach (XmlElement e in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
            {
                Translator.Keyed[e.Name] = e.InnerText;
            }
        }

        private static void LoadDefs()
        {
            XmlDocument all = new XmlDocument();
            XmlElement root = all.CreateElement("Defs");
            all.AppendChild(root);
            IEnumerable<XmlDocument> sources = new[] { ReadCore("Defs") }.Concat(RunningMods.SelectMany(p => FilesIn(p.RootDir, "Defs")).Select(Read));
            foreach (XmlElement e in sources.SelectMany(d => d.DocumentElement.ChildNodes.OfType<XmlElement>()))
            {
                root.AppendChild(all.ImportNode(e, true));
            }

            foreach (XmlElement op in RunningMods.SelectMany(p => FilesIn(p.RootDir, "Patches")).SelectMany(f => Read(f).DocumentElement.ChildNodes.OfType<XmlElement>()))
            {
                // Only PatchOperationAdd is carried out here, and its order attribute is ignored,
                // so values always append where the game can prepend them; the game's other patch
                // operations are logged as unsupported and skipped.
                if (op.GetAttribute("Class") != "PatchOperationAdd")
                {
                    Log.Error("Unsupported patch operation " + op.GetAttribute("Class"));
                    continue;
                }

                foreach (XmlNode target in all.SelectNodes(op["xpath"].InnerText))
                {
                    foreach (XmlNode value in op["value"].ChildNodes)
                    {
                        target.AppendChild(all.ImportNode(value, true));
                    }
                }
            }

            List<XmlElement> nodes = root.ChildNodes.OfType<XmlElement>().ToList();
            Dictionary<string, XmlElement> named = nodes.Where(n => n.HasAttribute("Name")).ToDictionary(n => n.GetAttribute("Name"));
            List<Def> defs = new List<Def>();
            foreach (XmlElement node in nodes.Where(n => n.GetAttribute("Abstract") != "True"))
            {
                Type defType = TypeByName(node.Name);
                Def def = (Def)ObjectFromXml(Inherited(node, named), defType);
                typeof(DefDatabase<>).MakeGenericType(defType).GetMethod("Add").Invoke(null, new object[] { def });
                if (!defTypesLoaded.Contains(defType))
                {
                    defTypesLoaded.Add(defType);
                }

                defs.Add(def);
            }

            DirectXmlCrossRefLoader.ResolveAll();
            defs.ForEach(d => d.ResolveReferences());
        }

        private static XmlElement Inherited(XmlElement node, Dictionary<string, XmlElement> named)
        {
            if (!node.HasAttribute("ParentName"))
            {
                return node;
            }

            XmlElement merged = (XmlElement)Inherited(named[node.GetAttribute("ParentName")], named).CloneNode(true);
            Merge(merged, node);
            return merged;
        }

        /// <summary>Child values replace the parent's, nested nodes merge, and list items append.</summary>
        private static void Merge(XmlElement target, XmlElement source)
        {
            foreach (XmlElement child in source.ChildNodes.OfType<XmlElement>())
            {
                XmlElement existing = child.Name == "li" ? null : target[child.Name];
                // An Inherit="False" attribute is not read, so a child's list still appends to its
                // parent's and nested nodes still merge; the game replaces the parent's node in
                // that case.
                if (existing != null && child.HasChildNodes && child.FirstChild is XmlElement && !child.HasAttribute("Class"))
                {
                    Merge(existing, child);
                    continue;
                }

                if (existing != null)
                {
                    target.RemoveChild(existing);
                }

                target.AppendChild(target.OwnerDocument.ImportNode(child, true));
            }
        }

        private static object ObjectFromXml(XmlNode node, Type type)
        {
            string text = node.InnerText.Trim();
            string className = (node as XmlElement)?.GetAttribute("Class");
            if (!className.NullOrEmpty())
            {
                type = TypeByName(className);
            }

            if (type == typeof(string))
            {
                return node.InnerText;
            }

            if (type == typeof(Type))
            {
                return TypeByName(text);
            }

            if (type.IsEnum)
            {
                return Enum.Parse(type, text);
            }

            if (type.IsPrimitive)
            {
                return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }

            if (type == typeof(Color) || type == typeof(Vector2) || type == typeof(IntVec3))
            {
                float[] n = text.Trim('(', ')').Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                if (type == typeof(Vector2))
                {
                    return new Vector2(n[0], n[1]);
                }

                if (type == typeof(IntVec3))
                {
                    return new IntVec3((int)n[0], (int)n[1], (int)n[2]);
                }

                // A fourth value is dropped, so every colour loads opaque, while the game reads it
                // as alpha.
                float scale = n.Any(v => v > 1f) ? 255f : 1f;
                return new Color(n[0] / scale, n[1] / scale, n[2] / scale);
            }

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList list = (IList)Activator.CreateInstance(type);
                Type itemType = type.GetGenericArguments()[0];
                MethodInfo custom = itemType.GetMethod("LoadDataFromXmlCustom");
                // MayRequire attributes are not read, so each item loads whether or not the named
                // mod is active; the game skips an item whose required mod is not loaded.
                foreach (XmlElement li in node.ChildNodes.OfType<XmlElement>())
                {
                    if (custom != null)
                    {
                        object item = Activator.CreateInstance(itemType);
                        custom.Invoke(item, new object[] { li });
                        list.Add(item);
                    }
                    else if (typeof(Def).IsAssignableFrom(itemType))
                    {
                        DirectXmlCrossRefLoader.RegisterListWantsCrossRef(list, itemType, li.InnerText);
                    }
                    else
                    {
                        list.Add(ObjectFromXml(li, itemType));
                    }
                }

                return list;
            }

            object obj = Activator.CreateInstance(type, true);
            foreach (XmlElement child in node.ChildNodes.OfType<XmlElement>())
            {
                FieldInfo field = type.GetField(child.Name, AnyInstance);
                if (field == null)
                {
                    Log.Error("XML error: " + type.Name + " has no field " + child.Name);
                }
                else if (typeof(Def).IsAssignableFrom(field.FieldType))
                {
                    DirectXmlCrossRefLoader.RegisterObjectWantsCrossRef(obj, field.Name, child.InnerText);
                }
                else
                {
                    field.SetValue(obj, ObjectFromXml(child, field.FieldType));
                }
            }

            return obj;
        }
    }
}
