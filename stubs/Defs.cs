// Stand-in of the game's API (Verse, RimWorld): defs read from XML, [DefOf] binding, keyed strings, textures, mods with their settings, and Scribe to XML.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public class Def
    {
        public string defName;
        public string label;
        public string description;
        public override string ToString() => defName;
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly List<T> defs = new List<T>();
        public static IEnumerable<T> AllDefs => defs;
        public static void Add(T def)
        {
            // A def whose defName is already taken silently replaces the old one in this stub. The
            // game's DefDatabase.Add instead logs it as a duplicate.
            defs.RemoveAll(d => d.defName == def.defName);
            defs.Add(def);
        }
        public static T GetNamedSilentFail(string defName) => defs.Find(d => d.defName == defName);
    }

    public enum TickerType { Never, Normal }
    public enum ThingCategory { None, Building }
    public enum BackstorySlot { Childhood, Adulthood }

    [Flags]
    public enum WorkTags { None = 0, Violent = 1, Intellectual = 2, Social = 4, Artistic = 8, ManualSkilled = 16 }

    public class GraphicData
    {
        public string texPath;
        public Type graphicClass;
        public Vector2 drawSize = new Vector2(1f, 1f);
    }

    public class ThingDefCountClass
    {
        public ThingDef thingDef;
        public int count;
    }

    public class DesignationCategoryDef : Def { }

    public class BuildableDef : Def
    {
        public DesignationCategoryDef designationCategory;
        public List<ThingDefCountClass> costList = new List<ThingDefCountClass>();
        public List<Type> placeWorkers = new List<Type>();
        private List<PlaceWorker> placeWorkerInstances;
        public List<PlaceWorker> PlaceWorkers =>
            placeWorkerInstances ?? (placeWorkerInstances = placeWorkers.Select(t => (PlaceWorker)Activator.CreateInstance(t)).ToList());
    }

    public class ThingDef : BuildableDef
    {
        public Type thingClass = typeof(ThingWithComps);
        public ThingCategory category;
        public bool selectable;
        public TickerType tickerType;
        public IntVec2 size = new IntVec2(1, 1);
        public GraphicData graphicData;
        public List<CompProperties> comps = new List<CompProperties>();
    }

    public class HediffDef : Def
    {
        public Type hediffClass = typeof(Hediff);
        public ThingDef spawnThingOnRemoved;
    }

    public class IncidentDef : Def
    {
        public Type workerClass = typeof(IncidentWorker);
        public LetterDef letterDef;
        private IncidentWorker worker;
        public IncidentWorker Worker
        {
            get
            {
                if (worker == null)
                {
                    worker = (IncidentWorker)Activator.CreateInstance(workerClass);
                    worker.def = this;
                }
                return worker;
            }
        }
    }

    public class EffecterDef : Def
    {
        public Effecter Spawn() => new Effecter(this);
    }

    public class BackstoryDef : Def
    {
        public string title;
        public BackstorySlot slot;
        public WorkTags workDisables;
        /// <summary>The description with {PAWN} standing for the pawn's short name.</summary>
        public TaggedString FullDescriptionFor(Pawn p) => title + ": " + description.Replace("{PAWN}", p.LabelShort);
    }

    public class SkillDef : Def
    {
        public WorkTags disablingWorkTags;
    }

    public class TraitDef : Def { }
    public class GeneDef : Def { }

    public class XenotypeDef : Def
    {
        public List<GeneDef> genes = new List<GeneDef>();
    }

    public class PawnKindDef : Def
    {
        public ThingDef race;
        public List<ThingDef> apparel = new List<ThingDef>();
        public ThingDef weapon;
        public List<HediffDef> hediffs = new List<HediffDef>();
    }

    public class RoyalTitleDef : Def
    {
        public int seniority;
    }

    public class JobDef : Def { }
    public class DamageDef : Def { }
    public class LetterDef : Def { }
    public class MessageTypeDef : Def { }

    public class MayRequireAttribute : Attribute
    {
        public MayRequireAttribute(string modId) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute { }

    public static class DefOfHelper
    {
        private static bool binding, bound;

        public static void EnsureInitializedInCtor(Type defOf)
        {
            if (!binding && !bound)
                Log.Warning($"{defOf.Name} was used before its defs were bound.");
        }

        /// <summary>Fills each static Def field of every [DefOf] class with the def of its name; a [MayRequire] field may stay null.</summary>
        internal static void BindDefsFor(IEnumerable<Assembly> assemblies)
        {
            binding = true;
            foreach (Type type in assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsDefined(typeof(DefOf), false)))
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    Def def = DirectXmlLoader.FindDef(field.FieldType, field.Name);
                    if (def == null && !field.IsDefined(typeof(MayRequireAttribute), false))
                        Log.Error($"{type.Name}.{field.Name}: no {field.FieldType.Name} named {field.Name}.");
                    field.SetValue(null, def);
                }
            }
            binding = false;
            bound = true;
        }
    }

    /// <summary>Reads def XML: element names pick the Def class and fields, Class attributes pick subclasses, def references are resolved by defName once all files are read.</summary>
    public static class DirectXmlLoader
    {
        internal static readonly List<Def> allDefs = new List<Def>();
        internal static readonly List<Assembly> assemblies = new List<Assembly> { typeof(Def).Assembly };

        public static Def FindDef(Type type, string defName) =>
            allDefs.LastOrDefault(d => type.IsInstanceOfType(d) && d.defName == defName);

        /// <summary>The game's own namespaces: a bare name finds a type only in these; any other type needs its full name.</summary>
        private static readonly string[] GameNamespaces = { "Verse", "Verse.AI", "Verse.AI.Group", "RimWorld", "RimWorld.Planet" };

        internal static Type FindType(string name) =>
            assemblies.SelectMany(a => a.GetTypes()).FirstOrDefault(t => t.FullName == name || t.Name == name && GameNamespaces.Contains(t.Namespace));

        public static void LoadDefs(XDocument doc)
        {
            var resolvers = new List<Action>();
            foreach (XElement el in doc.Root.Elements())
            {
                Type type = FindType(el.Name.LocalName);
                if (type == null || !typeof(Def).IsAssignableFrom(type))
                {
                    Log.Error($"Unknown def type {el.Name.LocalName}.");
                    continue;
                }
                var def = (Def)Activator.CreateInstance(type);
                Fill(def, el, resolvers);
                allDefs.Add(def);
                typeof(DefDatabase<>).MakeGenericType(type).GetMethod("Add").Invoke(null, new object[] { def });
            }
            resolvers.ForEach(r => r());
        }

        private static void Fill(object obj, XElement el, List<Action> resolvers)
        {
            foreach (XElement child in el.Elements())
            {
                FieldInfo field = obj.GetType().GetField(child.Name.LocalName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (field == null)
                {
                    Log.Error($"{obj.GetType().Name} has no field {child.Name.LocalName}.");
                    continue;
                }
                Read(child, field.FieldType, v => field.SetValue(obj, v), resolvers);
            }
        }

        private static void Read(XElement el, Type type, Action<object> set, List<Action> resolvers)
        {
            string text = el.Value.Trim();
            if (typeof(Def).IsAssignableFrom(type))
            {
                resolvers.Add(() =>
                {
                    Def def = FindDef(type, text);
                    if (def == null) Log.Error($"Could not resolve {type.Name} {text}.");
                    set(def);
                });
            }
            else if (type == typeof(Type))
            {
                Type found = FindType(text);
                if (found == null) Log.Error($"Unknown type {text}.");
                set(found);
            }
            else if (typeof(IList).IsAssignableFrom(type))
            {
                var list = (IList)Activator.CreateInstance(type);
                Type itemType = type.GetGenericArguments()[0];
                foreach (XElement li in el.Elements("li"))
                {
                    int index = list.Add(itemType.IsValueType ? Activator.CreateInstance(itemType) : null);
                    Read(li, itemType, v => list[index] = v, resolvers);
                }
                set(list);
            }
            else if (type.IsClass && type != typeof(string))
            {
                string className = el.Attribute("Class")?.Value;
                Type objType = className != null ? FindType(className) : type;
                if (objType == null)
                {
                    Log.Error($"Unknown type {className}.");
                    return;
                }
                object obj = Activator.CreateInstance(objType);
                Fill(obj, el, resolvers);
                set(obj);
            }
            else
            {
                set(ParseValue(text, type));
            }
        }

        /// <summary>Parses a plain value: enums by name, vectors and cells as "(x, y[, z])", numbers in the invariant culture.</summary>
        public static object ParseValue(string text, Type type)
        {
            if (type.IsEnum) return Enum.Parse(type, text);
            if (type == typeof(Vector2) || type == typeof(Vector3) || type == typeof(IntVec2) || type == typeof(IntVec3))
            {
                float[] n = text.Trim('(', ')').Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                if (type == typeof(Vector2)) return new Vector2(n[0], n[1]);
                if (type == typeof(Vector3)) return new Vector3(n[0], n[1], n[2]);
                if (type == typeof(IntVec2)) return new IntVec2((int)n[0], (int)n[1]);
                return new IntVec3((int)n[0], (int)n[1], (int)n[2]);
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public struct TaggedString
    {
        private readonly string text;
        public TaggedString(string text) { this.text = text; }
        public string Resolve() => text;
        public override string ToString() => text;
        public static implicit operator string(TaggedString s) => s.text;
        public static implicit operator TaggedString(string s) => new TaggedString(s);
    }

    public static class LanguageDatabase
    {
        internal static readonly Dictionary<string, string> keyed = new Dictionary<string, string>();

        internal static void LoadKeyed(string folder)
        {
            if (!Directory.Exists(folder)) return;
            foreach (string file in Directory.GetFiles(folder, "*.xml"))
            {
                foreach (XElement el in XDocument.Load(file).Root.Elements())
                    keyed[el.Name.LocalName] = el.Value;
            }
        }
    }

    public static class TranslatorFormattedStringExtensions
    {
        /// <summary>Looks the key up in the keyed strings and fills {0}, {1}… from the arguments; a missing key is reported and returned as it is.</summary>
        public static TaggedString Translate(this string key, params object[] args)
        {
            if (!LanguageDatabase.keyed.TryGetValue(key, out string text))
            {
                Log.Error($"Missing translation key: {key}");
                text = key;
            }
            for (int i = 0; i < args.Length; i++)
                text = text.Replace("{" + i + "}", Convert.ToString(args[i], CultureInfo.InvariantCulture));
            return text;
        }
    }

    public static class ContentFinder<T> where T : class
    {
        /// <summary>The game's own textures that the mod names.</summary>
        private static readonly string[] CoreTextures = { "UI/Commands/MergeCaravans", "UI/Buttons/Delete" };

        /// <summary>Finds a texture among the game's own or as Textures/path.png in a loaded mod; a missing one is reported and gives null.</summary>
        public static T Get(string itemPath, bool reportFailure = true)
        {
            // Only the two listed paths count as the game's own textures here. Any other core
            // texture path fails unless a loaded mod ships that file, whereas the game has its
            // full texture set.
            bool found = CoreTextures.Contains(itemPath) ||
                LoadedModManager.RunningMods.Any(m => File.Exists(Path.Combine(m.RootDir, "Textures", itemPath + ".png")));
            if (!found)
            {
                if (reportFailure) Log.Error($"Could not load {typeof(T).Name} at {itemPath}");
                return null;
            }
            // A found texture in this stub is an empty Texture2D carrying the path as its name; no
            // image is read, unlike the game, which loads the actual texture.
            return new Texture2D { name = itemPath } as T;
        }
    }

    public static class Log
    {
        public static readonly List<string> Messages = new List<string>();
        public static readonly List<string> Warnings = new List<string>();
        public static readonly List<string> Errors = new List<string>();
        public static void Message(string text) => Messages.Add(text);
        public static void Warning(string text) => Warnings.Add(text);
        public static void Error(string text)
        {
            Errors.Add(text);
            Console.Error.WriteLine("Error: " + text);
        }
    }

    public class ModContentPack
    {
        public string RootDir;
        public string Name;
        public string PackageId;
    }

    public static class GenFilePaths
    {
        public static string ConfigFolderPath = Path.Combine(Path.GetTempPath(), "GameStandIn", "Config");
    }

    public abstract class Mod
    {
        private ModSettings modSettings;
        public ModContentPack Content { get; }

        protected Mod(ModContentPack content)
        {
            Content = content;
        }

        private string SettingsPath(Type type) => Path.Combine(GenFilePaths.ConfigFolderPath, $"Mod_{Content.PackageId}_{type.Name}.xml");

        /// <summary>Made once; values saved in the config folder are read into it.</summary>
        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings == null)
            {
                modSettings = new T();
                string path = SettingsPath(typeof(T));
                if (File.Exists(path))
                    Scribe.Load(XElement.Load(path), modSettings);
            }
            return (T)modSettings;
        }

        public void WriteSettings()
        {
            if (modSettings == null) return;
            Directory.CreateDirectory(GenFilePaths.ConfigFolderPath);
            Scribe.Save("SettingsBlock", modSettings).Save(SettingsPath(modSettings.GetType()));
        }

        public virtual string SettingsCategory() => "";
        public virtual void DoSettingsWindowContents(Rect inRect) { }
    }

    public abstract class ModSettings : IExposable
    {
        public virtual void ExposeData() { }
    }

    /// <summary>What the game does to load a mod from its folder.</summary>
    public static class LoadedModManager
    {
        public static readonly List<ModContentPack> RunningMods = new List<ModContentPack>();
        private static bool coreLoaded;

        /// <summary>Reads About, the assemblies, the core defs once and the mod's Defs and keyed strings, binds [DefOf] classes, runs [StaticConstructorOnStartup] classes and constructs the mod's Mod classes.</summary>
        public static List<Mod> LoadMod(string rootDir)
        {
            XElement about = XElement.Load(Path.Combine(rootDir, "About", "About.xml"));
            var pack = new ModContentPack { RootDir = rootDir, Name = (string)about.Element("name"), PackageId = (string)about.Element("packageId") };
            RunningMods.Add(pack);

            var modAssemblies = new List<Assembly>();
            string asmDir = Path.Combine(rootDir, "Assemblies");
            foreach (string file in Directory.Exists(asmDir) ? Directory.GetFiles(asmDir, "*.dll") : new string[0])
            {
                string name = AssemblyName.GetAssemblyName(file).Name;
                Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
                // A host that references the mod already holds it in its own folder: load that copy, so types stay one.
                try { loaded = loaded ?? Assembly.Load(name); }
                catch (FileNotFoundException) { loaded = Assembly.LoadFrom(file); }
                modAssemblies.Add(loaded);
            }
            DirectXmlLoader.assemblies.AddRange(modAssemblies);

            if (!coreLoaded)
            {
                using (Stream core = typeof(Def).Assembly.GetManifestResourceStream("Core.xml"))
                    DirectXmlLoader.LoadDefs(XDocument.Load(core));
                coreLoaded = true;
            }
            string defsDir = Path.Combine(rootDir, "Defs");
            if (Directory.Exists(defsDir))
            {
                foreach (string file in Directory.GetFiles(defsDir, "*.xml", SearchOption.AllDirectories))
                    DirectXmlLoader.LoadDefs(XDocument.Load(file));
            }
            LanguageDatabase.LoadKeyed(Path.Combine(rootDir, "Languages", "English", "Keyed"));

            DefOfHelper.BindDefsFor(DirectXmlLoader.assemblies);
            foreach (Type type in modAssemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsDefined(typeof(StaticConstructorOnStartup), false)))
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            return modAssemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(Mod).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => (Mod)Activator.CreateInstance(t, pack))
                .ToList();
        }
    }

    public interface IExposable
    {
        void ExposeData();
    }

    public interface ILoadReferenceable
    {
        string GetUniqueLoadID();
    }

    public enum LoadSaveMode { Inactive, Saving, LoadingVars, ResolvingCrossRefs }

    /// <summary>Saves an object's ExposeData into an XML element and reads it back in two passes: values, then references looked up by load ID.</summary>
    public static class Scribe
    {
        public static LoadSaveMode mode;
        internal static XElement node;
        internal static Dictionary<string, ILoadReferenceable> references;

        public static XElement Save(string rootName, IExposable obj)
        {
            node = new XElement(rootName);
            mode = LoadSaveMode.Saving;
            try { obj.ExposeData(); }
            finally { mode = LoadSaveMode.Inactive; }
            return node;
        }

        public static void Load(XElement element, IExposable obj, IEnumerable<ILoadReferenceable> known = null)
        {
            node = element;
            references = (known ?? Enumerable.Empty<ILoadReferenceable>()).ToDictionary(r => r.GetUniqueLoadID());
            try
            {
                mode = LoadSaveMode.LoadingVars;
                obj.ExposeData();
                mode = LoadSaveMode.ResolvingCrossRefs;
                obj.ExposeData();
            }
            finally { mode = LoadSaveMode.Inactive; }
        }
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default)
        {
            // This stub writes every non-null value, even one equal to defaultValue. The game's
            // Scribe_Values.Look leaves out a value equal to the default unless forceSave is set.
            if (Scribe.mode == LoadSaveMode.Saving && value != null)
            {
                Scribe.node.Add(new XElement(label, Convert.ToString(value, CultureInfo.InvariantCulture)));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XElement el = Scribe.node.Element(label);
                value = el == null ? defaultValue : (T)DirectXmlLoader.ParseValue(el.Value, typeof(T));
            }
        }
    }

    public static class Scribe_References
    {
        public static void Look<T>(ref T value, string label) where T : ILoadReferenceable
        {
            if (Scribe.mode == LoadSaveMode.Saving && value != null)
            {
                Scribe.node.Add(new XElement(label, value.GetUniqueLoadID()));
            }
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
            {
                XElement el = Scribe.node.Element(label);
                value = el != null && Scribe.references.TryGetValue(el.Value, out ILoadReferenceable found) ? (T)found : default;
            }
        }
    }
}

namespace RimWorld
{
    using Verse;

    [AttributeUsage(AttributeTargets.Class)]
    public class DefOf : Attribute { }

    [DefOf]
    public static class JobDefOf { public static JobDef Goto; public static JobDef Wait; }
    [DefOf]
    public static class PawnKindDefOf { public static PawnKindDef Colonist; }
    [DefOf]
    public static class DamageDefOf { public static DamageDef ExecutionCut; }
    [DefOf]
    public static class MessageTypeDefOf { public static MessageTypeDef NegativeEvent; public static MessageTypeDef RejectInput; }
    [DefOf]
    public static class LetterDefOf { public static LetterDef NegativeEvent; }
    [DefOf]
    public static class ThingDefOf { public static ThingDef Mote_ThoughtGood; public static ThingDef Corpse; }
}
