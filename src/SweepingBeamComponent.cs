/*
 * Adds a command to an item that starts a two-click aim. The first click picks the start cell and
 * the second sets the direction. The end cell lies maxRange cells from the start along that
 * direction, clamped to the map. The configured beam type is spawned there, and one item is then
 * used up.
 */
using RimWorld;
using Verse;
using UnityEngine;
using System.Collections.Generic;

namespace SweepingBeam
{
    public class CompProperties_SweepingBeam : CompProperties
    {
        public BeamType beamType = BeamType.Damage; // 工作类型
        /// <summary>
        /// Range is in cells, and beamSpeed is in cells per second.
        /// </summary>
        public float maxRange = 45f;
        public float beamSpeed = 4f;
        public Color beamColor = Color.white;
        public float beamScale = 50f;
        public float beamWidth = 8f;

        public CompProperties_SweepingBeam() 
        {
            this.compClass = typeof(Comp_SweepingBeam);
        }
    }

    public class Comp_SweepingBeam : ThingComp
    {
        public CompProperties_SweepingBeam Props => (CompProperties_SweepingBeam)this.props;

        private void StartDeploy()
        {
            // The map is read when the command is clicked and reused after both clicks.
            Map map = this.parent.Map;

            Find.Targeter.BeginTargeting(new TargetingParameters { canTargetLocations = true }, delegate(LocalTargetInfo startTarget)
            {
                IntVec3 startCell = startTarget.Cell;
                
                Find.Targeter.BeginTargeting(new TargetingParameters { canTargetLocations = true }, delegate(LocalTargetInfo dirTarget)
                {
                    IntVec3 dirCell = dirTarget.Cell;
                    float dist = startCell.DistanceTo(dirCell);
                    // Clicking the start cell again gives a distance under 1, which cancels
                    // without using up the item.
                    if (dist < 1f) return;

                    Vector3 dirVector = (dirCell - startCell).ToVector3().normalized;
                    // For example, a start of (10,0,10) and a click at (13,0,14) give the
                    // direction (0.6,0,0.8). With a range of 45 the end is about (37,0,46) before
                    // clamping.
                    IntVec3 endCell = startCell + (dirVector * Props.maxRange).ToIntVec3();
                    endCell = endCell.ClampInsideMap(map);

                    SpawnBeam(map, startCell, endCell);
                    
                    // Only one item from a stack is consumed.
                    if (this.parent.stackCount > 1)
                        this.parent.SplitOff(1).Destroy();
                    else
                        this.parent.Destroy();
                });
            });
        }

        /// <summary>
        /// Each beam is spawned before StartSweep, because StartSweep spawns its mote on the beam's
        /// map. Each def name must use the matching beam class, or the cast fails.
        /// </summary>
        private void SpawnBeam(Map map, IntVec3 start, IntVec3 end)
        {
            switch (Props.beamType)
            {
                case BeamType.Damage:
                    SweepingBeam_Damage dmgBeam = (SweepingBeam_Damage)ThingMaker.MakeThing(ThingDef.Named("SweepingBeam_Damage"));
                    GenSpawn.Spawn(dmgBeam, start, map);
                    dmgBeam.StartSweep(start, end, Props.beamSpeed, Props.beamColor, Props.beamScale, Props.beamWidth);
                    break;
                    
                case BeamType.Recycle:
                    SweepingBeam_Recycle recBeam = (SweepingBeam_Recycle)ThingMaker.MakeThing(ThingDef.Named("SweepingBeam_Recycle"));
                    GenSpawn.Spawn(recBeam, start, map);
                    recBeam.StartSweep(start, end, Props.beamSpeed, Props.beamColor, Props.beamScale, Props.beamWidth);
                    break;
                    
                case BeamType.Restoration:
                    SweepingBeam_Restoration resBeam = (SweepingBeam_Restoration)ThingMaker.MakeThing(ThingDef.Named("SweepingBeam_Restoration"));
                    GenSpawn.Spawn(resBeam, start, map);
                    resBeam.StartSweep(start, end, Props.beamSpeed, Props.beamColor, Props.beamScale, Props.beamWidth);
                    break;
            }
        }

        public override IEnumerable<Gizmo> CompGetGizmosExtra()
        {
            yield return new Command_Action
            {
                defaultLabel = "启动环形光束",
                icon = Widgets.GetIconFor(ThingDef.Named("Beam")),
                action = delegate { StartDeploy(); }
            };
        }
    }
}
