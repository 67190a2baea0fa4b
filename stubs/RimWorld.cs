/*
 * Stand-in for RimWorld's game classes (pawns, health, orbital strikes, effects), written from the
 * mod's callers in src/ alone; it is not the game. Effects are not drawn, and PowerBeam's damage is
 * plain, not the game's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;

namespace RimWorld
{
    /// <summary>
    /// Pawns keep plain lists of equipment, apparel and hediffs, and dropping one removes it from
    /// its list and spawns it, while an orbital strike destroys itself once duration ticks have
    /// passed since StartStrike.
    /// </summary>
    public enum TechLevel { Undefined, Animal, Neolithic, Medieval, Industrial, Spacer, Ultra, Archotech }

    public static class ThingDefOf
    {
        /// <summary>
        /// Each access looks the def up by name and throws if it is missing, unlike RimWorld, where
        /// these are static fields filled once at startup.
        /// </summary>
        public static ThingDef Steel => ThingDef.Named("Steel");
        public static ThingDef Cloth => ThingDef.Named("Cloth");
        public static ThingDef Fire => ThingDef.Named("Fire");
    }

    public class Apparel : ThingWithComps { }

    public class Pawn : ThingWithComps
    {
        public Pawn_EquipmentTracker equipment;
        public Pawn_ApparelTracker apparel;
        public Pawn_HealthTracker health;

        public Pawn()
        {
            equipment = new Pawn_EquipmentTracker { pawn = this };
            apparel = new Pawn_ApparelTracker { pawn = this };
            health = new Pawn_HealthTracker { pawn = this };
        }

        internal bool Drop<T>(List<T> carried, T item, out T dropped, IntVec3 pos) where T : Thing
        {
            dropped = carried.Remove(item) ? item : null;
            if (dropped != null) GenSpawn.Spawn(dropped, pos, Map);
            return dropped != null;
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Collections.Look(ref equipment.equipment, "equipment");
            Scribe_Collections.Look(ref apparel.worn, "apparel");
            Scribe_Collections.Look(ref health.hediffSet.hediffs, "hediffs");
            health.hediffSet.hediffs.ForEach(h => h.pawn = this);
        }
    }

    public class Pawn_EquipmentTracker
    {
        internal Pawn pawn;
        internal List<ThingWithComps> equipment = new List<ThingWithComps>();
        public ThingWithComps Primary => equipment.FirstOrDefault();
        public void AddEquipment(ThingWithComps eq) => equipment.Add(eq);
        /// <summary>
        /// forbid is ignored in this stub, unlike RimWorld, where it marks the dropped thing
        /// forbidden.
        /// </summary>
        public bool TryDropEquipment(ThingWithComps eq, out ThingWithComps resultingEq, IntVec3 pos, bool forbid = true) => pawn.Drop(equipment, eq, out resultingEq, pos);
    }

    public class Pawn_ApparelTracker
    {
        internal Pawn pawn;
        internal List<Apparel> worn = new List<Apparel>();
        public List<Apparel> WornApparel => worn;
        public void Wear(Apparel ap) => worn.Add(ap);
        public bool TryDrop(Apparel ap, out Apparel resultingAp, IntVec3 pos, bool forbid = true) => pawn.Drop(worn, ap, out resultingAp, pos);
    }

    public class Pawn_HealthTracker
    {
        internal Pawn pawn;
        public readonly HediffSet hediffSet = new HediffSet();

        public Hediff AddHediff(HediffDef def, float severity)
        {
            Hediff hediff = (Hediff)Activator.CreateInstance(def.hediffClass);
            hediff.def = def;
            hediff.pawn = pawn;
            hediff.severity = severity;
            hediffSet.hediffs.Add(hediff);
            return hediff;
        }

        public void RemoveHediff(Hediff hediff) => hediffSet.hediffs.Remove(hediff);
    }

    public class HediffSet { public List<Hediff> hediffs = new List<Hediff>(); }

    public class Hediff : IExposable
    {
        public HediffDef def;
        public Pawn pawn;
        public float severity;
        public virtual bool Visible => def.everVisible;

        public virtual void ExposeData()
        {
            Scribe_Values.Look(ref def, "def");
            Scribe_Values.Look(ref severity, "severity");
        }
    }

    public class Hediff_Injury : Hediff
    {
        public void Heal(float amount)
        {
            severity -= amount;
            if (severity <= 0f) pawn.health.RemoveHediff(this);
        }
    }

    public class Hediff_MissingPart : Hediff { }
    public class Hediff_Implant : Hediff { }
    public class Hediff_AddedPart : Hediff_Implant { }

    public class OrbitalStrike : ThingWithComps
    {
        public int duration;
        public float angle;
        protected int startTick;

        public virtual void StartStrike()
        {
            angle = Rand.Range(-25f, 25f);
            startTick = Find.TickManager.TicksGame;
        }

        protected override void Tick()
        {
            if (Find.TickManager.TicksGame >= startTick + duration) Destroy();
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref duration, "duration");
            Scribe_Values.Look(ref angle, "angle");
            Scribe_Values.Look(ref startTick, "startTick");
        }
    }

    public class PowerBeam : OrbitalStrike
    {
        /// <summary>
        /// Plain damage: every 10 ticks since startTick, each thing with hit points within 2.9 cells
        /// of Position loses 10 (and is destroyed at none), each pawn there gets a 5-point burn, and a
        /// fire starts on Position.
        /// </summary>
        protected override void Tick()
        {
            if ((Find.TickManager.TicksGame - startTick) % 10 == 0)
            {
                foreach (IntVec3 cell in GenRadial.RadialCellsAround(Position, 2.9f, true).Where(c => c.InBounds(Map)))
                    foreach (Thing t in cell.GetThingList(Map).ToList())
                    {
                        if (t is Pawn p) p.health.AddHediff(DefDatabase.Get<HediffDef>("Burn"), 5f);
                        else if (t.def.useHitPoints && (t.HitPoints -= 10) <= 0) t.Destroy();
                    }
                if (!Position.GetThingList(Map).Any(t => t.def == ThingDefOf.Fire))
                    GenSpawn.Spawn(ThingMaker.MakeThing(ThingDefOf.Fire), Position, Map);
            }
            base.Tick();
        }
    }

    /// <summary>Effects are not drawn.</summary>
    public static class FleckMaker
    {
        public static void ThrowMicroSparks(Vector3 loc, Map map) { }
        public static void ThrowDustPuffThick(Vector3 loc, Map map, float scale, Color color) { }
        public static void ThrowLightningGlow(Vector3 loc, Map map, float size) { }
    }

    public static class MoteMaker
    {
        public static void ThrowText(Vector3 loc, Map map, string text, Color color) { }
    }
}
