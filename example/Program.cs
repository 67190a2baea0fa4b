// The host's part, as RimWorld does it: load the mod, make a map with a small fixed scene, select a
// stack of the beam item, click its command and the two cells, then tick and draw until the beam
// is gone. Usage: <item def> <start x,z> <direction x,z> [save tick]
using System;
using System.IO;
using System.Linq;
using RimWorld;
using SweepingBeam;
using UnityEngine;
using Verse;

// Runs one scripted use of the item end to end: it finds the mod folder, loads its defs, and
// builds a 60 by 60 map with a pawn, a wall, a fire, a turret and loose items placed along the
// path. A stack of three of the item named by the first argument is spawned, its single command is
// run, and the next two arguments are clicked as the start and direction cells. If a beam thing
// appears, the loop ticks the game until that beam leaves the map, logging sounds as they start or
// end and sampling the beam's position and drawing. An optional tick saves the game, loads it into
// a new game and carries on with the reloaded beam.
string root = AppContext.BaseDirectory;
while (!File.Exists(Path.Combine(root, "About", "About.xml"))) root = Path.GetDirectoryName(root);
PlayDataLoader.LoadMod(typeof(Comp_SweepingBeam).Assembly, root);
// Game's constructor sets Current.Game, so every later Find call reads this game.
Map map = new Game(new Map(60, 60)).map;

Thing Spawn(string def, int x, int z, string stuff = null, int hp = 0)
{
    Thing t = ThingMaker.MakeThing(ThingDef.Named(def), stuff == null ? null : ThingDef.Named(stuff));
    if (hp > 0) t.HitPoints = hp;
    return GenSpawn.Spawn(t, new IntVec3(x, 0, z), map);
}
// The scene lies along the path from (10, 10) towards (13, 14).
var pawn = (Pawn)Spawn("Human", 16, 18);
pawn.equipment.AddEquipment((ThingWithComps)ThingMaker.MakeThing(ThingDef.Named("Gun_Revolver")));
pawn.equipment.Primary.HitPoints = 60;
pawn.apparel.Wear((Apparel)ThingMaker.MakeThing(ThingDef.Named("Apparel_Shirt"), ThingDefOf.Cloth));
pawn.apparel.WornApparel[0].HitPoints = 75;
foreach (var (hediff, severity) in new[] { ("Cut", 12f), ("Flu", 0.5f), ("MissingBodyPart", 1f) })
    pawn.health.AddHediff(DefDatabase.Get<HediffDef>(hediff), severity);
Spawn("Wall", 19, 22, "Steel", 150);
Spawn("Fire", 20, 23);
Spawn("Filth_Dirt", 19, 23);
Spawn("ChunkSlagSteel", 22, 26);
Spawn("Turret", 25, 30, hp: 80);
Spawn("Weapon_Club", 28, 34);
Spawn("Apparel_PowerHelmet", 28, 35);
Spawn("Blueprint_Wall", 30, 37, "Steel");

void PrintScene(string title)
{
    Console.WriteLine(title);
    // A def with more than three things prints as one summary line; e.g. five Fire things of stack
    // 1 each print as "Fire x5 on 5 cells".
    var many = map.AllThings.GroupBy(t => t.def).Where(g => g.Count() > 3).ToList();
    foreach (var g in many) Console.WriteLine($"  {g.Key.defName} x{g.Sum(t => t.stackCount)} on {g.Count()} cells");
    // Beams and motes are left out, and so are the defs already summed above.
    foreach (Thing t in map.AllThings.Where(t => !(t is SweepingBeamBase || t is Mote) && !many.Any(g => g.Key == t.def)))
    {
        string line = $"  {t.def.defName}{(t.Stuff != null ? " of " + t.Stuff : "")} x{t.stackCount} at {t.Position}{(t.def.useHitPoints ? $" HP {t.HitPoints}/{t.MaxHitPoints}" : "")}";
        if (t is Pawn p)
            line += $"; weapon: {p.equipment.Primary?.def.defName ?? "none"} {p.equipment.Primary?.HitPoints}"
                + $"; apparel: {string.Join(", ", p.apparel.WornApparel.Select(a => a.def.defName + " " + a.HitPoints))}"
                + $"; conditions: {string.Join(", ", p.health.hediffSet.hediffs.Select(h => $"{h.def.defName} {h.severity}"))}";
        Console.WriteLine(line);
    }
}

IntVec3 Cell(string s) { string[] p = s.Split(','); return new IntVec3(int.Parse(p[0]), 0, int.Parse(p[1])); }
var item = (ThingWithComps)ThingMaker.MakeThing(ThingDef.Named(args[0]));
// A stack of three lets the output show how many items a successful command uses up; ItemsLeft
// reports 0 once the stack is destroyed.
item.stackCount = 3;
GenSpawn.Spawn(item, new IntVec3(5, 0, 5), map);
PrintScene("Before:");

// Single throws unless the item's comps yield exactly one gizmo.
var command = (Command_Action)item.GetGizmos().Single();
Console.WriteLine($"{args[0]} x{item.stackCount}: command \"{command.defaultLabel}\", icon {command.icon.name}");
command.action();
// Targeter.ClickCell clears the pending action before invoking it, so the start cell's action may
// begin a second targeting that the direction click then answers; a click with nothing pending
// does nothing.
Find.Targeter.ClickCell(Cell(args[1]));
Find.Targeter.ClickCell(Cell(args[2]));
var beam = map.AllThings.OfType<SweepingBeamBase>().SingleOrDefault();
int ItemsLeft() => item.Destroyed ? 0 : item.stackCount;
// No beam after both clicks means the command ended without spawning one, and the scene is not
// ticked.
if (beam == null)
{
    Console.WriteLine($"Cancelled: no beam spawned, items left {ItemsLeft()}");
    return;
}
var mote = map.AllThings.OfType<Mote_SweepingBeam>().Single();
Console.WriteLine($"Spawned {beam.def.defName} at {beam.Position}, items left {ItemsLeft()}");

// -1 never matches, since DoSingleTick raises the tick before it is read, so the first tick seen
// here is 1.
int saveTick = args.Length > 3 ? int.Parse(args[3]) : -1;
while (beam.Spawned)
{
    Find.TickManager.DoSingleTick();
    int tick = Find.TickManager.TicksGame;
    foreach (var s in Current.Game.sustainers)
    {
        // A sound counts as starting or ending on the tick that was current when TrySpawnSustainer
        // or End ran.
        if (s.startTick == tick) Console.WriteLine($"tick {tick}: sound {s.def.defName} starts");
        if (s.endTick == tick) Console.WriteLine($"tick {tick}: sound {s.def.defName} ends");
    }
    // The beam may destroy itself during this tick; it is then neither drawn nor logged.
    if (!beam.Spawned) break;
    map.DrawFrame();
    var drawn = Graphics.Drawn;
    string line = $"tick {tick}: Position {beam.Position}, DrawPos {beam.DrawPos}; drew {drawn.Count}"
        + (drawn.Count == 0 ? "" : $" ({string.Join(", ", drawn.Select(d => d.material.name))}), glow at {drawn[0].matrix.position}, alpha {drawn[0].color.a:0.###}");
    // Only ticks 1 and 15, each multiple of 75 and the save tick are printed; e.g. 150 prints, 151
    // does not.
    if (tick % 75 == 0 || tick == 1 || tick == 15 || tick == saveTick) Console.WriteLine(line);
    if (tick == saveTick)
    {
        string path = Path.Combine(Path.GetTempPath(), "SweepingBeam.sav");
        Scribe.SaveGame(path);
        // LoadGame builds a new Game and sets Current.Game, so the map and tick manager are
        // replaced; the old beam and mote are not on the new map, so both are looked up again.
        map = Scribe.LoadGame(path).map;
        beam = map.AllThings.OfType<SweepingBeamBase>().Single();
        mote = map.AllThings.OfType<Mote_SweepingBeam>().Single();
        Console.WriteLine($"tick {tick}: saved to {path} and loaded into a fresh game ({map.AllThings.Count} things)");
    }
}
// One last frame after the loop shows what is still drawn once the beam has left the map.
map.DrawFrame();
Console.WriteLine($"tick {Find.TickManager.TicksGame}: beam gone {beam.Destroyed}, mote gone {mote.Destroyed}, drew {Graphics.Drawn.Count}, items left {ItemsLeft()}");
PrintScene("After:");
