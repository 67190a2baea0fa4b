/*
 * Calls down a beam that moves from a start cell to an end cell over a time set by distance and
 * speed. StartSweep spawns a Mote_SweepingBeam linked back to the beam, and the mote draws itself
 * each frame from the beam's DrawPos. Each Tick moves the beam's Position to the eased draw
 * position, keeps a looping sound alive, and runs the subclass's per-tick work. Once ticksPassed
 * passes durationTicks, the beam ends the sound, removes the mote and destroys itself. The damage
 * variant burns via the inherited PowerBeam tick, the recycle variant turns gear and buildings
 * into resources, and the restoration variant repairs, cleans and heals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using Verse.Sound;
using UnityEngine;
using System.Reflection;

namespace SweepingBeam
{
    // 定义工作类型枚举，方便后续通过条件过滤扩展装置
    public enum BeamType
    {
        Damage,      // 伤害（行星炮）
        Recycle,     // 回收拆解
        Restoration  // 修复灭火
    }

    /// <summary>
    /// StartSweep must run after the beam is spawned, because it spawns the mote on this.Map.
    /// </summary>
    public abstract class SweepingBeamBase : PowerBeam
    {
        /// <summary>
        /// Both ends are cell centres in world space, and DrawPos eases between them.
        /// </summary>
        protected Vector3 startDrawPos;
        protected Vector3 endDrawPos;
        /// <summary>
        /// This is the sweep length in ticks, and it stays 0 until StartSweep runs.
        /// </summary>
        protected int durationTicks;
        protected int ticksPassed;
        protected Mote_SweepingBeam visualMote;
        private Sustainer sustainer;

        protected abstract void OnBeamTick();

        // 子类可以决定是否调用原版 PowerBeam 的形变逻辑（Graphics 绘制）
        protected virtual bool ShouldCallPowerBeamTick => false;

        // 子类可以控制自己的扫描缓动比例
        protected virtual float EaseRatio => 0.2f;

        /// <summary>
        /// Before StartSweep, durationTicks is 0, so the position falls back to the inherited one.
        /// </summary>
        public override Vector3 DrawPos
        {
            get
            {
                if (durationTicks <= 0) return base.DrawPos;
                float t = (float)ticksPassed / durationTicks;
                // The cubic ease starts slow, speeds up and slows again. At t 0.25 the beam has
                // covered 4·0.25³ = 6.25% of the path, and at t 0.75 it has covered 1 − 0.5³/2 =
                // 93.75%.
                float easeT = EaseInOutCubic(t);
                return Vector3.Lerp(startDrawPos, endDrawPos, Mathf.Clamp01(easeT));
            }
        }

        private float EaseInOutCubic(float t)
        {
            return t < 0.5f ? 4f * t * t * t : 1f - Mathf.Pow(-2f * t + 2f, 3) / 2f;
        }

        protected void StartSweep(IntVec3 start, IntVec3 end, float speedCellsPerSecond, string moteDefName, Color moteColor, float beamScale = 50f, float beamWidth = 8f)
        {
            this.startDrawPos = start.ToVector3Shifted();
            this.endDrawPos = end.ToVector3Shifted();
            float distance = Vector3.Distance(this.startDrawPos, this.endDrawPos);
            // A 45-cell path at 4 cells per second takes 11.25 s, or 675 ticks. The minimum of 1
            // keeps a zero-length sweep from leaving durationTicks at 0.
            this.durationTicks = Mathf.Max(1, Mathf.CeilToInt((distance / speedCellsPerSecond) * 60f));
            this.ticksPassed = 0;

            // The inherited duration is set 20 ticks past the sweep, so it stays ahead of this
            // class's own end at durationTicks + 1.
            this.duration = this.durationTicks + 20;

            // The cast needs the named def's thingClass to be Mote_SweepingBeam.
            this.visualMote = (Mote_SweepingBeam)ThingMaker.MakeThing(ThingDef.Named(moteDefName));
            this.visualMote.exactPosition = this.startDrawPos;
            this.visualMote.beamScale = beamScale;
            this.visualMote.beamWidth = beamWidth;
            this.visualMote.instanceColor = moteColor;
            // The mote follows this beam's DrawPos and destroys itself when the beam is gone.
            this.visualMote.parentBeam = this;
            GenSpawn.Spawn(this.visualMote, start, this.Map);
        }

        protected override void Tick()
        {
            // ticksPassed is incremented first, so OnBeamTick sees values from 1 to durationTicks
            // and the beam is removed on tick durationTicks + 1.
            this.ticksPassed++;

            if (this.ticksPassed > this.durationTicks)
            {
                EndSustainer();
                if (this.visualMote != null && !this.visualMote.Destroyed)
                {
                    this.visualMote.Destroy(DestroyMode.Vanish);
                }
                this.Destroy(DestroyMode.Vanish);
            }
            else
            {
                if (base.Spawned)
                {
                    // Position tracks the moving draw position so that sound and anything reading
                    // Position follow the sweep. Out-of-map cells are ignored.
                    IntVec3 curCell = this.DrawPos.ToIntVec3();
                    if (curCell.InBounds(this.Map) && curCell != base.Position)
                    {
                        base.Position = curCell;
                    }
                }
                MaintainSustainer();
                OnBeamTick();

                // 只是保留对原生 PowerBeam 逻辑的可选调用
                if (ShouldCallPowerBeamTick && !this.Destroyed)
                {
                    // This runs only for subclasses that opt in, and only if OnBeamTick did not
                    // destroy the beam.
                    base.Tick();
                }
            }
        }

        /// <summary>
        /// The sustainer is created lazily on the first live tick, which also rebuilds it after
        /// loading, since it is not saved. With PerTick maintenance it needs a Maintain call every
        /// tick to keep playing.
        /// </summary>
        protected void MaintainSustainer()
        {
            if (this.Destroyed) return;
            if (this.sustainer == null)
            {
                SoundDef beamSound = SoundDef.Named("OrbitalBeam");
                if (beamSound != null)
                {
                    SoundInfo info = SoundInfo.InMap(new TargetInfo(this), MaintenanceType.PerTick);
                    this.sustainer = beamSound.TrySpawnSustainer(info);
                }
            }
            this.sustainer?.Maintain();
        }

        protected void EndSustainer()
        {
            if (this.sustainer != null && !this.sustainer.Ended)
            {
                this.sustainer.End();
                // The field is cleared so that a later MaintainSustainer call would start a fresh
                // sound.
                this.sustainer = null;
            }
        }

        public override void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            // The sound is stopped on every destroy path, not only at the normal end of the sweep.
            EndSustainer();
            base.Destroy(mode);
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref this.startDrawPos, "startDrawPos");
            Scribe_Values.Look(ref this.endDrawPos, "endDrawPos");
            Scribe_Values.Look(ref this.ticksPassed, "ticksPassed");
            Scribe_Values.Look(ref this.durationTicks, "durationTicks");
            Scribe_References.Look(ref this.visualMote, "visualMote");
        }
    }

    [StaticConstructorOnStartup]
    public class Mote_SweepingBeam : Mote
    {
        /// <summary>
        /// The mote reads its position from this beam every frame and lives only as long as the
        /// beam.
        /// </summary>
        public OrbitalStrike parentBeam;
        /// <summary>
        /// currentAge is the age in seconds, advanced by 1/60 per tick.
        /// </summary>
        public float currentAge = 0f;

        public float beamScale = 50f;
        public float beamWidth = 8f;
        public float beamAngle = 0f;

        private static readonly Material BeamMat = MaterialPool.MatFrom("Other/OrbitalBeam", ShaderDatabase.MoteGlow, MapMaterialRenderQueues.OrbitalBeam);
        private static readonly Material BeamEndMat = MaterialPool.MatFrom("Other/OrbitalBeamEnd", ShaderDatabase.MoteGlow, MapMaterialRenderQueues.OrbitalBeam);
        private static MaterialPropertyBlock propertyBlock = new MaterialPropertyBlock();

        protected override void Tick()
        {
            if (!this.Destroyed)
            {
                this.currentAge += 0.016666668f;
            }
            if (this.parentBeam == null || this.parentBeam.Destroyed)
            {
                if (!this.Destroyed)
                {
                    this.Destroy(DestroyMode.Vanish);
                }
            }
        }

        protected override void DrawAt(Vector3 drawLoc, bool flip = false)
        {
            // Nothing is drawn once the parent beam is gone. Tick removes the mote on its next
            // run.
            if (this.parentBeam == null || this.parentBeam.Destroyed) return;

            Vector3 parentPos = this.parentBeam.DrawPos;
            parentPos.y = AltitudeLayer.MoteOverhead.AltitudeFor();
            float maxAlpha = 1f;

            float fadeInTime = this.def.mote.fadeInTime;
            float solidTime = this.def.mote.solidTime;
            float fadeOutTime = this.def.mote.fadeOutTime;

            // Alpha rises linearly over fadeInTime, holds for solidTime, then falls over
            // fadeOutTime. For example, with fadeIn 0.5, solid 2 and fadeOut 1, the alpha at age 3
            // is 1 − 0.5/1 = 0.5.
            if (this.currentAge < fadeInTime)
            {
                maxAlpha *= this.currentAge / fadeInTime;
            }
            else if (this.currentAge > solidTime + fadeInTime)
            {
                float fadeProgress = this.currentAge - (solidTime + fadeInTime);
                maxAlpha *= 1f - (fadeProgress / fadeOutTime);
            }

            if (maxAlpha <= 0f) return;

            Color c = this.instanceColor;
            c.a *= maxAlpha;
            propertyBlock.SetColor(ShaderPropertyIDs.Color, c);

            Vector3 ps = new Vector3(this.beamScale, 1f, this.beamScale);
            // The ground glow turns 1.5 degrees per game tick.
            float rotation = (Find.TickManager.TicksGame * 1.5f) % 360f;
            Matrix4x4 effectMatrix = Matrix4x4.TRS(parentPos, Quaternion.AngleAxis(rotation, Vector3.up), ps);
            Graphics.DrawMesh(MeshPool.plane10, effectMatrix, this.Graphic.MatSingle, 0, null, 0, propertyBlock);

            // beamLength is the distance from the beam to the map's far z edge, scaled by √2.
            float beamLength = (this.Map.Size.z - parentPos.z) * 1.4142135f;
            Vector3 direction = Vector3Utility.FromAngleFlat(beamAngle - 90f);
            // Age × 60 is ticks, so the beam extends from 0 to full over the first 10 ticks.
            float beamProgress = Mathf.Min((this.currentAge * 60f) / 10f, 1f);

            Vector3 beamStartPos_Full = parentPos + (direction * beamLength * 0.5f);
            // The offset shrinks from a full beam length to zero, so the shaft and its end cap
            // slide in and settle on the beam's position.
            Vector3 beamCenterOffset = direction * ((1f - beamProgress) * beamLength);
            float capVisualLength = 1.0f;

            Matrix4x4 trans = default(Matrix4x4);
            trans.SetTRS(beamStartPos_Full + (direction * capVisualLength * 0.5f) + beamCenterOffset, Quaternion.Euler(0f, beamAngle, 0f), new Vector3(this.beamWidth, 1f, beamLength));
            Graphics.DrawMesh(MeshPool.plane10, trans, BeamMat, 0, null, 0, propertyBlock);

            Vector3 capDrawLoc = parentPos + beamCenterOffset;
            capDrawLoc.y = AltitudeLayer.MoteOverhead.AltitudeFor();
            Matrix4x4 endTrans = default(Matrix4x4);
            endTrans.SetTRS(capDrawLoc, Quaternion.Euler(0f, beamAngle, 0f), new Vector3(this.beamWidth, 1f, capVisualLength));
            Graphics.DrawMesh(MeshPool.plane10, endTrans, BeamEndMat, 0, null, 0, propertyBlock);
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref this.currentAge, "currentAge");
            Scribe_Values.Look(ref this.beamScale, "beamScale");
            Scribe_Values.Look(ref this.beamWidth, "beamWidth", 8f);
            Scribe_References.Look(ref this.parentBeam, "parentBeam");
        }
    }

    public class SweepingBeam_Damage : SweepingBeamBase
    {
        /// <summary>
        /// These look up OrbitalStrike's angle and startTick fields by name. If a lookup returns
        /// null, that field is simply not set.
        /// </summary>
        private static FieldInfo angleField;
        private static FieldInfo startTickField;

        static SweepingBeam_Damage()
        {
            angleField = typeof(OrbitalStrike).GetField("angle", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            startTickField = typeof(OrbitalStrike).GetField("startTick", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        }

        public void StartSweep(IntVec3 start, IntVec3 end, float speedCellsPerSecond, Color beamColor, float beamScale = 50f, float beamWidth = 8f)
        {
            // The random angle and the current tick are written into the inherited fields before
            // the sweep starts, so the inherited tick logic has them from its first run.
            float randomAngle = Rand.Range(0f, 360f);
            if (angleField != null) angleField.SetValue(this, randomAngle);
            if (startTickField != null) startTickField.SetValue(this, Find.TickManager.TicksGame);

            base.StartSweep(start, end, speedCellsPerSecond, "SweepingBeam_Mote", beamColor, beamScale, beamWidth);
        }

        /// <summary>
        /// This replaces the inherited StartStrike, so the setup done in StartSweep is the only
        /// setup.
        /// </summary>
        public override void StartStrike() { if (!this.Spawned) Log.Error("Called StartStrike() on unspawned thing."); }

        /// <summary>
        /// The damage comes from the inherited PowerBeam tick, applied at the beam's current
        /// Position as it moves.
        /// </summary>
        protected override bool ShouldCallPowerBeamTick => true;

        protected override void OnBeamTick() { }
    }

    public class SweepingBeam_Recycle : SweepingBeamBase
    {
        /// <summary>
        /// A 675-tick sweep does 67 recycle passes at this interval.
        /// </summary>
        private int processInterval = 10;
        private const float RecycleRadius = 5.9f;
        private const float ReturnRate = 0.5f; // 改为回收50%

        public void StartSweep(IntVec3 start, IntVec3 end, float speedCellsPerSecond, Color beamColor, float beamScale = 50f, float beamWidth = 8f)
        {
            base.StartSweep(start, end, speedCellsPerSecond, "SweepingBeam_Mote", beamColor, beamScale, beamWidth);
        }

        public override void StartStrike() { }
        protected override void OnBeamTick() { if (this.ticksPassed % processInterval == 0) DoRecycleLogic(); }

        private void DoRecycleLogic()
        {
            Map map = this.Map;
            IntVec3 center = this.DrawPos.ToIntVec3();

            // With useCenter true, the centre cell is included in the 5.9-cell disc.
            foreach (IntVec3 cell in GenRadial.RadialCellsAround(center, RecycleRadius, true))
            {
                if (!cell.InBounds(map)) continue;
                List<Thing> thingsInCell = cell.GetThingList(map);
                // The list is walked backwards because dropping or destroying things changes this
                // cell's thing list.
                for (int i = thingsInCell.Count - 1; i >= 0; i--)
                {
                    Thing t = thingsInCell[i];
                    if (t == this || t == this.visualMote || t.def.category == ThingCategory.Mote || t.Destroyed) continue;

                    if (CanRecycle(t)) TryRecycleTarget(t, center);
                }
            }
        }

        private bool CanRecycle(Thing t)
        {
            // A pawn counts only while it holds a weapon or wears apparel. The pawn itself is
            // never destroyed here.
            if (t is Pawn p) return (p.equipment?.Primary != null || (p.apparel?.WornApparel.Count > 0));
            if (t.def.IsWeapon || t.def.IsApparel || t.def.defName == "ChunkSlagSteel") return true;
            if (t.def.category == ThingCategory.Building)
            {
                // Buildings that are neither minifiable nor destroyable are kept, as are
                // blueprints and frames.
                if (!t.def.Minifiable && !t.def.destroyable) return false;
                if (t.def.IsBlueprint || t.def.IsFrame) return false;
                return true;
            }
            return false;
        }

        private void TryRecycleTarget(Thing t, IntVec3 center)
        {
            // Each pass strips at most one item from a pawn. The primary weapon goes first,
            // otherwise the last worn apparel. If the weapon drop fails, the apparel is tried in
            // the same pass.
            if (t is Pawn p)
            {
                if (p.equipment?.Primary != null)
                {
                    if (p.equipment.TryDropEquipment(p.equipment.Primary, out ThingWithComps dropped, p.Position, false))
                    {
                        RecycleThing(dropped, center);
                        return;
                    }
                }
                if (p.apparel?.WornApparel.Count > 0)
                {
                    if (p.apparel.TryDrop(p.apparel.WornApparel.Last(), out Apparel droppedApparel, p.Position, false))
                    {
                        RecycleThing(droppedApparel, center);
                    }
                }
                return;
            }
            RecycleThing(t, center);
        }

        private void RecycleThing(Thing t, IntVec3 center)
        {
            if (t == null || t.Destroyed) return;
            Map map = this.Map;
            // Resources are made before Destroy, while the thing's Position and Stuff can still be
            // read.
            GenerateResources(t, map);
            FleckMaker.ThrowMicroSparks(t.DrawPos, map);
            t.Destroy(DestroyMode.Vanish);
        }

        private void GenerateResources(Thing t, Map map)
        {
            IntVec3 pos = t.Position;
            // 拆解粗钢块转化为15个钢材
            if (t.def.defName == "ChunkSlagSteel")
            {
                SpawnResource(ThingDefOf.Steel, 15, pos, map);
                return;
            }
        

            // 拆解建筑/物品拿回 50%
            if (t.def.CostList != null)
            {
                foreach (var cost in t.def.CostList)
                {
                    // Each cost is halved and floored, so 25 steel returns 12, while a cost of 1
                    // returns 0 and spawns nothing.
                    int count = Mathf.FloorToInt(cost.count * ReturnRate);
                    if (count > 0) SpawnResource(cost.thingDef, count, pos, map);
                }
            }
            if (t.Stuff != null && t.def.CostStuffCount > 0)
            {
                // For example, a stuff cost of 50 returns 25 of the thing's own stuff.
                int count = Mathf.FloorToInt(t.def.CostStuffCount * ReturnRate);
                if (count > 0) SpawnResource(t.Stuff, count, pos, map);
            }
            // A weapon or apparel with no cost list and no stuff gives a flat 10 steel at Spacer
            // tech or above, otherwise 10 cloth.
            if (t.def.CostList.NullOrEmpty() && t.Stuff == null)
            {
                 if (t.def.IsWeapon || t.def.IsApparel)
                 {
                     ThingDef resource = t.def.techLevel >= TechLevel.Spacer ? ThingDefOf.Steel : ThingDefOf.Cloth;
                     SpawnResource(resource, 10, pos, map);
                 }
            }
        }

        private void SpawnResource(ThingDef def, int count, IntVec3 pos, Map map)
        {
            if (def == null || count <= 0) return;
            Thing res = ThingMaker.MakeThing(def);
            res.stackCount = count;
            // VanishOrMoveAside lets the new stack take the cell of the thing that is about to be
            // destroyed.
            GenSpawn.Spawn(res, pos, map, WipeMode.VanishOrMoveAside);
        }
    }

    public class SweepingBeam_Restoration : SweepingBeamBase
    {
        /// <summary>
        /// The restoration beam does a pass every 12 ticks, over the same radius as recycling.
        /// </summary>
        private int processInterval = 12;
        private const float BeamRadius = 5.9f;

        public void StartSweep(IntVec3 start, IntVec3 end, float speedCellsPerSecond, Color beamColor, float beamScale = 50f, float beamWidth = 8f)
        {
            base.StartSweep(start, end, speedCellsPerSecond, "SweepingBeam_Mote", beamColor, beamScale, beamWidth);
        }

        public override void StartStrike() { }
        protected override void OnBeamTick() { if (this.ticksPassed % processInterval == 0) DoOptimizationLogic(); }

        private void DoOptimizationLogic()
        {
            Map map = this.Map;
            IntVec3 center = this.DrawPos.ToIntVec3();
            var restored = new HashSet<Thing>();
            foreach (IntVec3 cell in GenRadial.RadialCellsAround(center, BeamRadius, true))
            {
                if (!cell.InBounds(map)) continue;
                List<Thing> thingsInCell = cell.GetThingList(map);
                for (int i = thingsInCell.Count - 1; i >= 0; i--)
                {
                    Thing t = thingsInCell[i];
                    if (t == this || t == this.visualMote || t.def.category == ThingCategory.Mote || !restored.Add(t)) continue;

                    // 灭火与清理污物
                    if (t.def == ThingDefOf.Fire || t.def.category == ThingCategory.Filth)
                    {
                        t.Destroy(DestroyMode.Vanish);
                        FleckMaker.ThrowDustPuffThick(cell.ToVector3Shifted(), map, 1f, Color.white);
                        continue;
                    }

                    // 建筑修复与物品修复 (每次修复 20 HP)
                    if (t.def.useHitPoints && t.HitPoints < t.MaxHitPoints)
                    {
                        // Each pass adds 20 HP, capped at the maximum. For example, 95 of 100
                        // becomes 100.
                        t.HitPoints = Mathf.Min(t.HitPoints + 20, t.MaxHitPoints);
                        FleckMaker.ThrowMicroSparks(t.DrawPos, map);
                    }

                    // 殖民者优化
                    if (t is Pawn p) ApplyBioOptimization(p);
                }
            }
        }

        /// <summary>
        /// Each pass heals one random injury by 5 and removes one random visible bad condition.
        /// Injuries, missing parts, implants and added parts are excluded from removal. Worn
        /// apparel and the primary weapon gain 10 HP each.
        /// </summary>
        private void ApplyBioOptimization(Pawn p)
        {
            // 修复每次 5 HP
            var injuries = p.health.hediffSet.hediffs.Where(h => h is Hediff_Injury).ToList();
            if (injuries.Count > 0)
            {
                var injury = (Hediff_Injury)injuries.RandomElement();
                injury.Heal(5f);
                FleckMaker.ThrowLightningGlow(p.DrawPos, Map, 0.5f);
            }

            // 净化有害标记 (Bad Hediffs)
            var badHediffs = p.health.hediffSet.hediffs.Where(h => !(h is Hediff_Injury) && !(h is Hediff_MissingPart) && !(h is Hediff_Implant) && !(h is Hediff_AddedPart) && h.def.isBad && h.Visible).ToList();
            if (badHediffs.Count > 0)
            {
                var toRemove = badHediffs.RandomElement();
                p.health.RemoveHediff(toRemove);
                MoteMaker.ThrowText(p.DrawPos, Map, "已净化", Color.cyan);
            }

            // 微量修复穿戴装备
            if (p.apparel != null)
            {
                foreach (var app in p.apparel.WornApparel)
                {
                    if (app.HitPoints < app.MaxHitPoints)
                        app.HitPoints = Mathf.Min(app.HitPoints + 10, app.MaxHitPoints);
                }
            }
            // 微量修复主手装备
            if (p.equipment?.Primary != null)
            {
                var weapon = p.equipment.Primary;
                if (weapon.HitPoints < weapon.MaxHitPoints)
                    weapon.HitPoints = Mathf.Min(weapon.HitPoints + 10, weapon.MaxHitPoints);
            }
        }
    }
}
