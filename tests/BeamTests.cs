// Drives the mod through the stand-in in stubs/ as the host does.
using System;
using System.IO;
using System.Linq;
using RimWorld;
using SweepingBeam;
using UnityEngine;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The tests share the map built in the constructor and reach the game through the static Find and
/// Current accessors, which is why the assembly turns off parallel test runs. Most sweeps aim from
/// (10,10) toward (13,14), a direction of (3,4), and travel 45 cells to (37,46), so the things
/// placed at (16,18), (19,22), (22,26) and (25,30) lie exactly on the path.
/// </summary>
public class BeamTests
{
    private readonly Map map;
    private ThingWithComps item;

    public BeamTests()
    {
        // Walks up from the test binaries, one directory at a time, to the first folder holding
        // About/About.xml, and loads the mod from there.
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "About", "About.xml"))) root = Path.GetDirectoryName(root);
        PlayDataLoader.LoadMod(typeof(Comp_SweepingBeam).Assembly, root);
        map = new Game(new Map(60, 60)).map;
    }

    private Thing Spawn(string def, int x, int z, string stuff = null, int hp = 0)
    {
        Thing t = GenSpawn.Spawn(ThingMaker.MakeThing(ThingDef.Named(def), stuff == null ? null : ThingDef.Named(stuff)), new IntVec3(x, 0, z), map);
        if (hp > 0) t.HitPoints = hp;
        return t;
    }

    /// <summary>
    /// Mirrors a player: it spawns the item at (5,5), presses its only gizmo, then clicks the start
    /// cell and the end cell. It keeps the item in the field so callers can check its stack.
    /// </summary>
    private SweepingBeamBase Fire(string def, int stack, int sx, int sz, int dx, int dz)
    {
        item = (ThingWithComps)Spawn(def, 5, 5);
        item.stackCount = stack;
        ((Command_Action)item.GetGizmos().Single()).action();
        Find.Targeter.ClickCell(new IntVec3(sx, 0, sz));
        Find.Targeter.ClickCell(new IntVec3(dx, 0, dz));
        // Returns null when no beam was made, as after a cancel. It throws if two beams exist, so
        // callers let the previous beam expire before firing again.
        return map.AllThings.OfType<SweepingBeamBase>().SingleOrDefault();
    }

    private static void Tick(int n) { for (int i = 0; i < n; i++) Find.TickManager.DoSingleTick(); }
    /// <summary>
    /// Adds up stack counts rather than counting things, so product totals come out in units.
    /// </summary>
    private int Count(string def) => map.AllThings.Where(t => t.def.defName == def).Sum(t => t.stackCount);

    /// <summary>
    /// Each pawn carries a revolver and a cloth shirt. Every named hediff is added at severity 12.
    /// </summary>
    private Pawn MakePawn(int x, int z, params string[] hediffs)
    {
        var pawn = (Pawn)Spawn("Human", x, z);
        pawn.equipment.AddEquipment((ThingWithComps)ThingMaker.MakeThing(ThingDef.Named("Gun_Revolver")));
        pawn.apparel.Wear((Apparel)ThingMaker.MakeThing(ThingDef.Named("Apparel_Shirt"), ThingDefOf.Cloth));
        foreach (string h in hediffs) pawn.health.AddHediff(DefDatabase.Get<HediffDef>(h), 12f);
        return pawn;
    }

    [Fact]
    public void DeployCommandStartsTargeting()
    {
        var command = (Command_Action)((ThingWithComps)Spawn("Beam_Restoration", 5, 5)).GetGizmos().Single();
        Assert.Equal("启动环形光束", command.defaultLabel);
        Assert.Equal("Things/Item/SweepingBeam", command.icon.name);
        command.action();
        Assert.True(Find.Targeter.IsTargeting);
    }

    [Fact]
    public void AimAndFireSpawnsTheBeamTypeAndUsesOneItem()
    {
        SweepingBeamBase beam = Fire("Beam_Recycle", 3, 10, 10, 13, 14);
        Assert.IsType<SweepingBeam_Recycle>(beam);
        Assert.Equal(new IntVec3(10, 0, 10), beam.Position);
        Assert.Equal(2, item.stackCount);
        Tick(675);
        // The path runs 9 × (3,4) from (10,10), which puts the end at 45 cells.
        Assert.Equal(new IntVec3(37, 0, 46), beam.Position);
        // This extra tick removes the first beam so that Fire's SingleOrDefault finds only the new
        // one.
        Tick(1);
        // A single item is used whole; an end past the map's edge is clamped inside it.
        beam = Fire("Beam", 1, 40, 5, 30, 5);
        Assert.True(item.Destroyed);
        Tick(600);
        // Going 45 cells in the −x direction from x=40 would reach x=−5, so the end is clamped to
        // x=0.
        Assert.Equal(new IntVec3(0, 0, 5), beam.Position);
    }

    [Fact]
    public void ClickingTheStartCellAgainCancels()
    {
        Assert.Null(Fire("Beam", 3, 10, 10, 10, 10));
        Assert.Equal(3, item.stackCount);
    }

    [Fact]
    public void SweepEasesToTheEndWithItsSoundAndIsGoneAfterDurationPlusOne()
    {
        SweepingBeamBase beam = Fire("Beam", 3, 10, 10, 13, 14);
        Tick(1);
        var sound = Current.Game.sustainers.Single();
        Assert.Equal("OrbitalBeam", sound.def.defName);
        Tick(336);
        // After 337 ticks the beam is about halfway along its 27-cell x span from 10 to 37.
        Assert.Equal(24f, beam.DrawPos.x, 0);
        Assert.Equal(new IntVec3(23, 0, 28), beam.Position);
        Tick(338);
        // At tick 675 it is drawn at the centre of end cell 37, which is 37 + 0.5.
        Assert.Equal(37.5f, beam.DrawPos.x, 3);
        Assert.False(sound.Ended);
        Tick(1);
        // The beam and its mote are both gone on tick 676, the sweep's 675 ticks plus one.
        Assert.True(beam.Destroyed && map.AllThings.OfType<Mote_SweepingBeam>().Count() == 0);
        Assert.Equal(676, sound.endTick);
    }

    [Fact]
    public void MoteDrawsGlowShaftAndCapAtTheBeamInItsColour()
    {
        SweepingBeamBase beam = Fire("Beam_Recycle", 3, 10, 10, 13, 14);
        Tick(100);
        map.DrawFrame();
        // Draw order is glow, then shaft, then cap. Only the glow's position and colour are
        // checked here.
        Assert.Equal(new[] { "Things/Mote/SweepingBeamGlow", "Other/OrbitalBeam", "Other/OrbitalBeamEnd" }, Graphics.Drawn.Select(d => d.material.name));
        Vector3 glow = Graphics.Drawn[0].matrix.position;
        Assert.Equal((beam.DrawPos.x, beam.DrawPos.z), (glow.x, glow.z));
        Assert.Equal(new Color(0f, 1f, 1f), Graphics.Drawn[0].color);
    }

    [Theory]
    [InlineData(0.25f, 0.5f, false)]   // fading in over 0.5 s
    [InlineData(5f, 1f, false)]        // solid for 10 s
    [InlineData(11.25f, 0.25f, false)] // fading out over 1 s
    [InlineData(11.5f, null, false)]   // alpha 0: nothing drawn
    [InlineData(5f, null, true)]       // the beam is gone: nothing drawn, and the mote removes itself
    public void MoteAlphaFollowsTheDefsFadeTimesAndNothingIsDrawnOnceTheBeamIsGone(float age, float? alpha, bool beamGone)
    {
        Fire("Beam", 3, 10, 10, 13, 14);
        var mote = map.AllThings.OfType<Mote_SweepingBeam>().Single();
        mote.currentAge = age;
        if (beamGone) mote.parentBeam.Destroy();
        map.DrawFrame();
        // Worked values: with a 0.5 s fade-in, age 0.25 gives 0.5. Fade-out starts at 10.5 s, so
        // age 11.25 has 0.75 of the 1 s fade gone and leaves 0.25. At 11.5 the alpha is 0, so
        // nothing is drawn.
        Assert.Equal(alpha, Graphics.Drawn.Select(d => (float?)d.color.a).FirstOrDefault());
        Tick(1);
        Assert.Equal(beamGone, mote.Destroyed);
    }

    [Fact]
    public void DamageBeamBurnsNearItsPositionAndEndsBeforeTheInheritedEnd()
    {
        // The near wall is at 3 × (3,4) from the start, right on the path. The far wall is well
        // off it.
        Thing near = Spawn("Wall", 19, 22, "Steel"), far = Spawn("Wall", 40, 10, "Steel");
        var beam = (SweepingBeam_Damage)Fire("Beam", 3, 10, 10, 13, 14);
        Assert.InRange(beam.angle, 0f, 360f);
        Assert.Equal(695, beam.duration);
        Tick(676);
        // The near wall drops from 300 to 260 HP, and the far wall keeps all 300.
        Assert.Equal(260, near.HitPoints);
        Assert.Equal(300, far.HitPoints);
        Assert.True(Count("Fire") > 0);
    }

    [Fact]
    public void RecycleBeamStripsPawnsAndReturnsHalfTheCosts()
    {
        Pawn pawn = MakePawn(16, 18);
        Spawn("ChunkSlagSteel", 22, 26);
        Spawn("Turret", 25, 30);
        Fire("Beam_Recycle", 3, 10, 10, 13, 14);
        Tick(676);
        Assert.True(pawn.Spawned);
        Assert.Null(pawn.equipment.Primary);
        Assert.Empty(pawn.apparel.WornApparel);
        // The 12 steel and 2 + 22 cloth come up again in the next test with the same pawn gear, so
        // the remaining 15 + 37 steel comes from the slag and the turret.
        Assert.Equal(12 + 15 + 37, Count("Steel"));
        Assert.Equal(2 + 22, Count("Cloth"));
        Assert.Equal(0, Count("Turret") + Count("ChunkSlagSteel"));
    }

    [Fact]
    public void RecycleTakesTheWeaponFirstGivesFlatReturnsAndKeepsBlueprintsAndFrames()
    {
        Pawn pawn = MakePawn(10, 10);
        foreach (string def in new[] { "Weapon_Club", "Apparel_PowerHelmet", "Blueprint_Wall", "Frame_Wall", "Rock" })
            Spawn(def, 30, 38);
        Fire("Beam_Recycle", 3, 10, 10, 13, 14);
        // Ten ticks in, the beam is still by the pawn at the start cell. The weapon is gone but
        // one apparel item remains, which shows the weapon is taken first.
        Tick(10);
        Assert.Null(pawn.equipment.Primary);
        Assert.Single(pawn.apparel.WornApparel);
        Tick(666);
        Assert.Equal(12 + 10, Count("Steel"));
        Assert.Equal(2 + 22 + 10, Count("Cloth"));
        // The blueprint, the frame and the rock all survive, for a total of 3.
        Assert.Equal(3, Count("Blueprint_Wall") + Count("Frame_Wall") + Count("Rock"));
    }

    [Fact]
    public void RestorationBeamClearsRepairsAndHeals()
    {
        Pawn pawn = MakePawn(16, 18, "Cut", "Flu");
        pawn.equipment.Primary.HitPoints = 60;
        Thing wall = Spawn("Wall", 19, 22, "Steel", 150);
        Spawn("Fire", 20, 23);
        Spawn("Filth_Dirt", 19, 23);
        Fire("Beam_Restoration", 3, 10, 10, 13, 14);
        Tick(676);
        Assert.Equal(0, Count("Fire") + Count("Filth_Dirt"));
        // The wall goes from 150 to 290 HP, and the revolver goes from 60 up to 100.
        Assert.Equal(290, wall.HitPoints);
        Assert.Equal(100, pawn.equipment.Primary.HitPoints);
        Assert.Empty(pawn.health.hediffSet.hediffs);
    }

    [Fact]
    public void RestorationHealsOneInjuryKeepsExcludedConditionsAndCapsHitPoints()
    {
        string[] kept = { "HiddenInfection", "Euphoria", "MissingBodyPart", "Implant", "BionicArm" };
        Pawn pawn = MakePawn(10, 10, kept.Prepend("Cut").Append("Flu").ToArray());
        pawn.apparel.WornApparel[0].HitPoints = 95;
        Thing wall = Spawn("Wall", 11, 10, "Steel", 295);
        Fire("Beam_Restoration", 3, 10, 10, 13, 14);
        Tick(12);
        // Twelve ticks at the start cell remove Flu. Cut remains and every excluded condition
        // stays, in order.
        Assert.Equal(kept.Prepend("Cut"), pawn.health.hediffSet.hediffs.Select(h => h.def.defName));
        // Cut drops from 12 to 7, which shows it is being healed rather than removed.
        Assert.Equal(7f, pawn.health.hediffSet.hediffs[0].severity);
        Assert.Equal(100, pawn.apparel.WornApparel[0].HitPoints);
        // Apparel at 95 and the wall at 295 both stop at 100 and 300.
        Assert.Equal(300, wall.HitPoints);
    }

    [Fact]
    public void SweepSavedAndLoadedMidwayEndsTheSameWithItsMoteAndSound()
    {
        Fire("Beam", 3, 10, 10, 13, 14);
        Tick(300);
        // Changing the width before saving lets the test check that beamWidth survives the round
        // trip.
        map.AllThings.OfType<Mote_SweepingBeam>().Single().beamWidth = 4f;
        string path = Path.GetTempFileName();
        Scribe.SaveGame(path);
        Map loaded = Scribe.LoadGame(path).map;
        SweepingBeamBase beam = loaded.AllThings.OfType<SweepingBeamBase>().Single();
        Tick(50);
        loaded.DrawFrame();
        Assert.Equal(beam.DrawPos.x, Graphics.Drawn[0].matrix.position.x);
        Assert.Equal(4f, Graphics.Drawn[1].matrix.lossyScale.x);
        // The sound's start tick is 301, the first tick after the load at tick 300.
        Assert.Equal(301, Current.Game.sustainers.Single().startTick);
        Tick(325);
        // 300 + 50 + 325 = 675 ticks, which matches the unsaved sweep's end cell and removal tick.
        Assert.Equal(new IntVec3(37, 0, 46), beam.Position);
        Tick(1);
        Assert.True(beam.Destroyed);
        Assert.Empty(loaded.AllThings.OfType<Mote_SweepingBeam>());
    }
}
