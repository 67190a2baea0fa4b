/*
 * Stand-in for RimWorld's defs, their XML loading and the save game, written from the mod's callers
 * in src/ alone; it is not the game. Defs come from Core.xml (what the mod names from the game) and
 * from the mod's Defs/. A save is plain XML that only this stand-in reads back.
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
    /// <summary>
    /// Defs from Core.xml and the mod's Defs folder go into one dictionary keyed by runtime type
    /// name and defName, and a save is plain XML holding the map size, the tick, the next thing ID
    /// and every thing whole, read back in a values pass and then a references pass.
    /// </summary>
    public class Def
    {
        public string defName;
        public override string ToString() => defName;
    }

    public static class DefDatabase
    {
        private static readonly Dictionary<string, Def> defs = new Dictionary<string, Def>();
        internal static void Add(Def def) => defs[def.GetType().Name + "/" + def.defName] = def;
        public static Def Get(Type type, string defName) => defs.TryGetValue(type.Name + "/" + defName, out Def def) ? def : null;
        public static T Get<T>(string defName) where T : Def => (T)Get(typeof(T), defName);
    }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(Thing);
        public ThingCategory category;
        public List<CompProperties> comps = new List<CompProperties>();
        public MoteProperties mote;
        public GraphicData graphicData;
        public List<ThingDefCountClass> costList;
        public int costStuffCount;
        public TechLevel techLevel;
        public bool isWeapon, minifiable, isBlueprint, isFrame;
        public bool destroyable = true, useHitPoints = true;
        public int maxHitPoints = 100;

        public bool IsWeapon => isWeapon;
        public bool IsApparel => typeof(Apparel).IsAssignableFrom(thingClass);
        public bool Minifiable => minifiable;
        public bool IsBlueprint => isBlueprint;
        public bool IsFrame => isFrame;
        public List<ThingDefCountClass> CostList => costList;
        public int CostStuffCount => costStuffCount;
        /// <summary>
        /// An unknown name throws KeyNotFoundException in this stub, unlike RimWorld, where the
        /// lookup logs an error and returns null.
        /// </summary>
        public static ThingDef Named(string defName) => DefDatabase.Get<ThingDef>(defName) ?? throw new KeyNotFoundException("No ThingDef " + defName);
    }

    public class MoteProperties { public float fadeInTime, solidTime, fadeOutTime; }

    public class ThingDefCountClass
    {
        public ThingDef thingDef;
        public int count;
    }

    public class SoundDef : Def
    {
        public static SoundDef Named(string defName) => DefDatabase.Get<SoundDef>(defName);
    }

    public class HediffDef : Def
    {
        public Type hediffClass = typeof(Hediff);
        public bool isBad = true, everVisible = true;
    }

    public static class PlayDataLoader
    {
        private static readonly List<Assembly> assemblies = new List<Assembly> { typeof(Def).Assembly };

        /// <summary>
        /// The host loads the mod once: the Core defs and every XML file under modRoot/Defs, then runs
        /// the static constructors of the mod's [StaticConstructorOnStartup] classes.
        /// </summary>
        public static void LoadMod(Assembly modAssembly, string modRoot)
        {
            if (assemblies.Contains(modAssembly)) return;
            assemblies.Add(modAssembly);
            var docs = new List<XmlDocument> { new XmlDocument() };
            docs[0].Load(typeof(Def).Assembly.GetManifestResourceStream("Core.xml"));
            foreach (string file in Directory.GetFiles(Path.Combine(modRoot, "Defs"), "*.xml", SearchOption.AllDirectories))
            {
                docs.Add(new XmlDocument());
                docs.Last().Load(file);
            }
            List<XmlElement> nodes = docs.SelectMany(d => d.DocumentElement.ChildNodes.OfType<XmlElement>()).ToList();
            // Every def is made before any is filled, so that defs may name each other in any order.
            List<Def> made = nodes.Select(n => (Def)Activator.CreateInstance(FindType(n.Name))).ToList();
            for (int i = 0; i < nodes.Count; i++)
            {
                made[i].defName = nodes[i]["defName"].InnerText;
                DefDatabase.Add(made[i]);
            }
            for (int i = 0; i < nodes.Count; i++) Fill(made[i], nodes[i]);
            foreach (Type type in modAssembly.GetTypes().Where(t => t.IsDefined(typeof(StaticConstructorOnStartup), false)))
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
        }

        internal static Type FindType(string name) =>
            assemblies.SelectMany(a => a.GetTypes()).FirstOrDefault(t => t.FullName == name || t.Name == name) ?? throw new TypeLoadException("No type " + name);

        private static void Fill(object obj, XmlElement node)
        {
            foreach (XmlElement child in node.ChildNodes.OfType<XmlElement>())
            {
                FieldInfo field = obj.GetType().GetField(child.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?? throw new MissingFieldException(obj.GetType().Name, child.Name);
                field.SetValue(obj, Parse(field.FieldType, child));
            }
        }

        internal static object Parse(Type type, XmlElement node)
        {
            string text = node.InnerText.Trim();
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text);
            if (type == typeof(Type)) return FindType(text);
            // A def name that was never loaded gives null here without a message, unlike
            // RimWorld's loader, which logs a failed cross-reference.
            if (typeof(Def).IsAssignableFrom(type)) return DefDatabase.Get(type, text);
            if (type.IsPrimitive) return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            if (type == typeof(Vector3) || type == typeof(Color) || type == typeof(IntVec3))
            {
                float[] n = text.Trim('(', ')').Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                if (type == typeof(Vector3)) return new Vector3(n[0], n[1], n[2]);
                if (type == typeof(IntVec3)) return new IntVec3((int)n[0], (int)n[1], (int)n[2]);
                return new Color(n[0], n[1], n[2], n.Length > 3 ? n[3] : 1f);
            }
            if (type.IsGenericType)
            {
                var list = (IList)Activator.CreateInstance(type);
                Type item = type.GetGenericArguments()[0];
                foreach (XmlElement li in node.ChildNodes.OfType<XmlElement>())
                    list.Add(item == typeof(ThingDefCountClass) ? new ThingDefCountClass { thingDef = ThingDef.Named(li.Name), count = int.Parse(li.InnerText) } : Parse(item, li));
                return list;
            }
            object obj = Activator.CreateInstance(node.HasAttribute("Class") ? FindType(node.GetAttribute("Class")) : type);
            Fill(obj, node);
            return obj;
        }
    }

    public interface IExposable { void ExposeData(); }

    public enum LoadSaveMode { Inactive, Saving, LoadingVars, ResolvingCrossRefs }

    public static class Scribe
    {
        public static LoadSaveMode mode;
        internal static XmlElement curNode;
        internal static readonly Dictionary<string, Thing> loadedThings = new Dictionary<string, Thing>();

        /// <summary>The host saves the current game: the tick, the map's size and its spawned things.</summary>
        public static void SaveGame(string path)
        {
            var doc = new XmlDocument();
            curNode = (XmlElement)doc.AppendChild(doc.CreateElement("savegame"));
            Map map = Find.CurrentMap;
            IntVec3 size = map.Size;
            int ticks = Find.TickManager.TicksGame;
            List<Thing> things = map.AllThings.ToList();
            mode = LoadSaveMode.Saving;
            LookGame(ref size, ref ticks, ref things);
            mode = LoadSaveMode.Inactive;
            doc.Save(path);
        }

        /// <summary>
        /// The host loads a game into a fresh Game: each thing is made and its values read, then the
        /// references between things are resolved, then every thing is spawned again.
        /// </summary>
        public static Game LoadGame(string path)
        {
            var doc = new XmlDocument();
            doc.Load(path);
            IntVec3 size = default;
            int ticks = 0;
            List<Thing> things = null;
            loadedThings.Clear();
            foreach (LoadSaveMode pass in new[] { LoadSaveMode.LoadingVars, LoadSaveMode.ResolvingCrossRefs })
            {
                mode = pass;
                curNode = doc.DocumentElement;
                LookGame(ref size, ref ticks, ref things);
            }
            mode = LoadSaveMode.Inactive;
            var game = new Game(new Map(size.x, size.z));
            game.tickManager.TicksGame = ticks;
            foreach (Thing t in things) GenSpawn.Spawn(t, t.Position, game.map);
            return game;
        }

        private static void LookGame(ref IntVec3 size, ref int ticks, ref List<Thing> things)
        {
            Scribe_Values.Look(ref size, "mapSize");
            Scribe_Values.Look(ref ticks, "ticksGame");
            Scribe_Values.Look(ref ThingMaker.nextID, "nextThingID");
            Scribe_Collections.Look(ref things, "things");
        }

        internal static XmlElement Write(XmlElement parent, string label, string text)
        {
            XmlElement node = (XmlElement)parent.AppendChild(parent.OwnerDocument.CreateElement(label));
            node.InnerText = text ?? "";
            return node;
        }

        internal static void Expose(XmlElement node, IExposable item)
        {
            XmlElement outer = curNode;
            curNode = node;
            item.ExposeData();
            curNode = outer;
        }
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default)
        {
            // The value is written even when it equals defaultValue, unlike RimWorld, which leaves
            // such a value out of the save unless forceSave is set.
            if (Scribe.mode == LoadSaveMode.Saving && value != null)
                Scribe.Write(Scribe.curNode, label, Convert.ToString(value, CultureInfo.InvariantCulture));
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
                value = Scribe.curNode[label] == null ? defaultValue : (T)PlayDataLoader.Parse(typeof(T), Scribe.curNode[label]);
        }
    }

    public static class Scribe_References
    {
        public static void Look<T>(ref T refee, string label) where T : Thing
        {
            if (Scribe.mode == LoadSaveMode.Saving && refee != null)
                Scribe.Write(Scribe.curNode, label, refee.ThingID);
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs && Scribe.curNode[label] != null)
                refee = (T)Scribe.loadedThings[Scribe.curNode[label].InnerText];
        }
    }

    public static class Scribe_Collections
    {
        /// <summary>Saves each item whole, under its class name.</summary>
        public static void Look<T>(ref List<T> list, string label) where T : IExposable
        {
            XmlElement node = Scribe.mode == LoadSaveMode.Saving ? Scribe.Write(Scribe.curNode, label, null) : Scribe.curNode[label];
            if (node == null) return;
            List<XmlElement> items = node.ChildNodes.OfType<XmlElement>().ToList();
            if (Scribe.mode == LoadSaveMode.Saving)
                foreach (T item in list)
                {
                    XmlElement li = Scribe.Write(node, "li", null);
                    // The Class attribute is written for every item here, unlike RimWorld, which
                    // writes it only when the item's type differs from the list's element type.
                    li.SetAttribute("Class", item.GetType().FullName);
                    Scribe.Expose(li, item);
                }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
                list = items.Select(li => (T)Activator.CreateInstance(PlayDataLoader.FindType(li.GetAttribute("Class")))).ToList();
            for (int i = 0; i < items.Count; i++) Scribe.Expose(items[i], list[i]);
        }
    }
}
