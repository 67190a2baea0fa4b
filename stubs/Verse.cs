/*
 * Stand-in for RimWorld's Verse, written from the mod's callers in src/ alone; it is not the game.
 * It holds the members that src/ calls, plus the few that the host's part (example/, tests/) needs:
 * make a map, spawn things, list gizmos, click a cell, tick and draw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse.Sound;

namespace Verse
{
    /// <summary>
    /// A map keeps each spawned thing both in AllThings and in a per-cell list at index x + z times
    /// width, and the Position setter, SpawnAt and DeSpawn keep the two in step; DoSingleTick ticks
    /// every spawned thing, DrawFrame records their draws, and Targeter hands one clicked cell to
    /// the last targeting action.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute { }

    public enum DestroyMode { Vanish }
    public enum WipeMode { Vanish, VanishOrMoveAside }
    public enum ThingCategory { None, Pawn, Item, Building, Filth, Mote, Ethereal }
    public enum AltitudeLayer { Terrain, Item, Building, Pawn, MoteOverhead }

    public struct IntVec3
    {
        public int x, y, z;
        public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static IntVec3 operator -(IntVec3 a, IntVec3 b) => new IntVec3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static bool operator ==(IntVec3 a, IntVec3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(IntVec3 a, IntVec3 b) => !(a == b);
        public override bool Equals(object obj) => obj is IntVec3 o && o == this;
        public override int GetHashCode() => (x * 397 + y) * 397 + z;
        public float DistanceTo(IntVec3 o) => (float)Math.Sqrt((x - o.x) * (x - o.x) + (z - o.z) * (z - o.z));
        public Vector3 ToVector3() => new Vector3(x, y, z);
        public Vector3 ToVector3Shifted() => new Vector3(x + 0.5f, y, z + 0.5f);
        public bool InBounds(Map map) => x >= 0 && z >= 0 && x < map.Size.x && z < map.Size.z;
        public IntVec3 ClampInsideMap(Map map) => new IntVec3(Math.Min(Math.Max(x, 0), map.Size.x - 1), y, Math.Min(Math.Max(z, 0), map.Size.z - 1));
        public List<Thing> GetThingList(Map map) => map.thingGrid[x + z * map.Size.x];
        public override string ToString() => $"({x}, {y}, {z})";
    }

    public static class Vector3Utility
    {
        public static IntVec3 ToIntVec3(this Vector3 v) => new IntVec3((int)v.x, (int)v.y, (int)v.z);
        /// <summary>The flat unit vector at this many degrees clockwise from +z.</summary>
        public static Vector3 FromAngleFlat(float angle) => new Vector3((float)Math.Sin(angle * Math.PI / 180.0), 0f, (float)Math.Cos(angle * Math.PI / 180.0));
        public static float AltitudeFor(this AltitudeLayer layer) => (float)layer;
    }

    public static class GenRadial
    {
        public static IEnumerable<IntVec3> RadialCellsAround(IntVec3 center, float radius, bool useCenter)
        {
            int r = (int)radius;
            for (int dx = -r; dx <= r; dx++)
                for (int dz = -r; dz <= r; dz++)
                    if (dx * dx + dz * dz <= radius * radius && (useCenter || dx != 0 || dz != 0))
                        yield return new IntVec3(center.x + dx, center.y, center.z + dz);
        }
    }

    public static class GenCollection
    {
        public static T RandomElement<T>(this IList<T> list) => list[Rand.random.Next(list.Count)];
        public static bool NullOrEmpty<T>(this IList<T> list) => list == null || list.Count == 0;
    }

    public static class Rand
    {
        internal static System.Random random = new System.Random(0);
        public static float Range(float min, float max) => min + (float)random.NextDouble() * (max - min);
    }

    public static class Log
    {
        public static void Error(string text) => Console.Error.WriteLine(text);
    }

    public class Map
    {
        public readonly IntVec3 Size;
        internal readonly List<Thing>[] thingGrid;
        public readonly List<Thing> AllThings = new List<Thing>();

        public Map(int sizeX, int sizeZ)
        {
            Size = new IntVec3(sizeX, 1, sizeZ);
            thingGrid = Enumerable.Range(0, sizeX * sizeZ).Select(_ => new List<Thing>()).ToArray();
        }

        /// <summary>The host draws one frame: Graphics.Drawn then holds what every spawned thing drew.</summary>
        public void DrawFrame()
        {
            Graphics.Drawn.Clear();
            foreach (Thing t in AllThings.ToList()) t.DrawNow();
        }
    }

    public class Game
    {
        public readonly Map map;
        public readonly TickManager tickManager = new TickManager();
        public readonly Targeter targeter = new Targeter();
        public readonly List<Sustainer> sustainers = new List<Sustainer>();
        public Game(Map map) { this.map = map; Current.Game = this; }
    }

    public static class Current { public static Game Game; }

    public static class Find
    {
        public static Map CurrentMap => Current.Game.map;
        public static TickManager TickManager => Current.Game.tickManager;
        public static Targeter Targeter => Current.Game.targeter;
    }

    public class TickManager
    {
        public int TicksGame { get; internal set; }

        /// <summary>
        /// Every spawned thing ticks on every tick in this stub, unlike RimWorld, which ticks a
        /// thing this way only when its def asks for normal ticking.
        /// </summary>
        public void DoSingleTick()
        {
            TicksGame++;
            foreach (Thing t in Find.CurrentMap.AllThings.ToList())
                if (t.Spawned) t.DoTick();
        }
    }

    public class TargetingParameters { public bool canTargetLocations; }

    public struct LocalTargetInfo
    {
        public IntVec3 Cell;
        public LocalTargetInfo(IntVec3 cell) { Cell = cell; }
    }

    public struct TargetInfo
    {
        public Thing Thing;
        public TargetInfo(Thing thing) { Thing = thing; }
    }

    public class Targeter
    {
        private Action<LocalTargetInfo> action;
        public bool IsTargeting => action != null;
        public void BeginTargeting(TargetingParameters parms, Action<LocalTargetInfo> action) => this.action = action;

        /// <summary>The player clicks a cell. The action is cleared first, so that it may begin targeting again.</summary>
        public void ClickCell(IntVec3 cell)
        {
            Action<LocalTargetInfo> clicked = action;
            action = null;
            clicked?.Invoke(new LocalTargetInfo(cell));
        }
    }

    public abstract class Gizmo { }

    public class Command : Gizmo
    {
        public string defaultLabel;
        public Texture2D icon;
    }

    public class Command_Action : Command { public Action action; }

    public static class Widgets
    {
        public static Texture2D GetIconFor(ThingDef def) => new Texture2D { name = def.graphicData?.texPath };
    }

    public class Thing : IExposable
    {
        public ThingDef def;
        public int thingIDNumber;
        public int stackCount = 1;
        internal ThingDef stuffInt;
        private int hitPointsInt;
        private IntVec3 positionInt;
        private Map mapInt;
        private bool destroyed;

        public ThingDef Stuff => stuffInt;
        public Map Map => mapInt;
        public bool Spawned => mapInt != null;
        public bool Destroyed => destroyed;
        public string ThingID => def.defName + thingIDNumber;
        public int HitPoints { get => hitPointsInt; set => hitPointsInt = value; }
        public int MaxHitPoints => def.maxHitPoints;
        public virtual Vector3 DrawPos => positionInt.ToVector3Shifted();

        public IntVec3 Position
        {
            get => positionInt;
            set
            {
                if (Spawned) positionInt.GetThingList(mapInt).Remove(this);
                positionInt = value;
                if (Spawned) positionInt.GetThingList(mapInt).Add(this);
            }
        }

        internal void SpawnAt(Map map, IntVec3 cell)
        {
            mapInt = map;
            Position = cell;
            map.AllThings.Add(this);
        }

        private void DeSpawn()
        {
            positionInt.GetThingList(mapInt).Remove(this);
            mapInt.AllThings.Remove(this);
            mapInt = null;
        }

        public virtual void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            // A second Destroy passes without a message here, unlike RimWorld, which logs an error
            // for destroying an already destroyed thing.
            if (Spawned) DeSpawn();
            destroyed = true;
        }

        /// <summary>Takes count items off this stack; the whole stack leaves the map when count covers it.</summary>
        public Thing SplitOff(int count)
        {
            if (count >= stackCount)
            {
                if (Spawned) DeSpawn();
                return this;
            }
            stackCount -= count;
            Thing piece = ThingMaker.MakeThing(def, Stuff);
            piece.stackCount = count;
            return piece;
        }

        protected virtual void Tick() { }
        internal void DoTick() => Tick();

        /// <summary>The renderer is not rebuilt: a plain thing draws nothing.</summary>
        protected virtual void DrawAt(Vector3 drawLoc, bool flip = false) { }
        internal void DrawNow() => DrawAt(DrawPos);

        public virtual void ExposeData()
        {
            Scribe_Values.Look(ref def, "def");
            Scribe_Values.Look(ref thingIDNumber, "id");
            Scribe_Values.Look(ref positionInt, "position");
            Scribe_Values.Look(ref stackCount, "stackCount");
            Scribe_Values.Look(ref hitPointsInt, "hitPoints");
            Scribe_Values.Look(ref stuffInt, "stuff");
            if (Scribe.mode == LoadSaveMode.LoadingVars) Scribe.loadedThings[ThingID] = this;
        }
    }

    public class CompProperties { public Type compClass = typeof(ThingComp); }

    public class ThingComp
    {
        public ThingWithComps parent;
        public CompProperties props;
        public virtual IEnumerable<Gizmo> CompGetGizmosExtra() { yield break; }
    }

    public class ThingWithComps : Thing
    {
        public readonly List<ThingComp> AllComps = new List<ThingComp>();

        internal void InitializeComps()
        {
            foreach (CompProperties props in def.comps)
            {
                ThingComp comp = (ThingComp)Activator.CreateInstance(props.compClass);
                comp.parent = this;
                comp.props = props;
                AllComps.Add(comp);
            }
        }

        public IEnumerable<Gizmo> GetGizmos() => AllComps.SelectMany(c => c.CompGetGizmosExtra());

        public override void ExposeData()
        {
            base.ExposeData();
            if (Scribe.mode == LoadSaveMode.LoadingVars) InitializeComps();
        }
    }

    public class Mote : Thing
    {
        public Vector3 exactPosition;
        public Color instanceColor = Color.white;
        public Graphic Graphic => def.graphicData.Graphic;
        public override Vector3 DrawPos => exactPosition;

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref exactPosition, "exactPosition");
            Scribe_Values.Look(ref instanceColor, "instanceColor");
        }
    }

    public static class ThingMaker
    {
        internal static int nextID;

        public static Thing MakeThing(ThingDef def, ThingDef stuff = null)
        {
            Thing thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            thing.stuffInt = stuff;
            thing.thingIDNumber = nextID++;
            thing.HitPoints = thing.MaxHitPoints;
            (thing as ThingWithComps)?.InitializeComps();
            return thing;
        }
    }

    public static class GenSpawn
    {
        /// <summary>Puts the thing on the cell; nothing already there is wiped.</summary>
        public static Thing Spawn(Thing newThing, IntVec3 loc, Map map, WipeMode wipeMode = WipeMode.Vanish)
        {
            newThing.SpawnAt(map, loc);
            return newThing;
        }
    }

    public class Graphic { public Material MatSingle; }

    public class GraphicData
    {
        public string texPath;
        private Graphic graphic;
        public Graphic Graphic => graphic ?? (graphic = new Graphic { MatSingle = MaterialPool.MatFrom(texPath, ShaderDatabase.MoteGlow, 0) });
    }

    public static class MaterialPool
    {
        /// <summary>
        /// Each call makes a new material in this stub, unlike RimWorld's pool, which gives back
        /// the same material for the same request.
        /// </summary>
        public static Material MatFrom(string texPath, Shader shader, int renderQueue) => new Material { name = texPath };
    }

    public static class ShaderDatabase { public static readonly Shader MoteGlow = new Shader { name = "MoteGlow" }; }
    public static class MapMaterialRenderQueues { public const int OrbitalBeam = 3100; }
    public static class ShaderPropertyIDs { public static readonly int Color = 0; }
    public static class MeshPool { public static readonly Mesh plane10 = new Mesh { name = "plane10" }; }
}

namespace Verse.Sound
{
    public enum MaintenanceType { None, PerTick }

    public struct SoundInfo
    {
        public TargetInfo Maker;
        public MaintenanceType Maintenance;
        public static SoundInfo InMap(TargetInfo maker, MaintenanceType maint) => new SoundInfo { Maker = maker, Maintenance = maint };
    }

    /// <summary>No audio device: a sustainer records when it started, was last maintained and ended.</summary>
    public class Sustainer
    {
        public SoundDef def;
        public int startTick, lastMaintainTick, endTick = -1;
        public bool Ended => endTick >= 0;
        public void Maintain() => lastMaintainTick = Find.TickManager.TicksGame;
        public void End() => endTick = Find.TickManager.TicksGame;
    }

    public static class SoundStarter
    {
        public static Sustainer TrySpawnSustainer(this SoundDef def, SoundInfo info)
        {
            // Maintenance is ignored here: the sustainer lasts until End is called, unlike
            // RimWorld, where a PerTick sustainer that goes a tick without Maintain ends by
            // itself.
            var sustainer = new Sustainer { def = def, startTick = Find.TickManager.TicksGame };
            Current.Game.sustainers.Add(sustainer);
            return sustainer;
        }
    }
}
