// Does the game host's part: starts the mod, orders one sweep, then waits for the gift.
using System;
using System.IO;
using System.Linq;
using RimWorld;
using Verse;

// The root is four folders up from the build output folder, and Host.LoadMod expects the About,
// Defs and Assemblies folders there.
string root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
Host.LoadMod(root);
// NewGame sets Current.Game, which Find.Maps and the tick loops below read, so it has to run
// before the map is added.
Host.NewGame();
var map = new Map(30, true);
Find.Maps.Add(map);
GenSpawn.Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Wall")), new IntVec3(14, 0, 18), map);
Console.WriteLine($"Loaded {Host.ModName}; wall at (14, 0, 18)");

Faction Make(string defName) => new Faction { def = DefDatabase<FactionDef>.GetNamed(defName) };
Faction tribe = Make("TribeCivil"), colony = Make("PlayerColony"), pirates = Make("Pirate");
GeneDef gene = DefDatabase<GeneDef>.GetNamed("LaserEyeGene_LaserEye");
Pawn caster = null;
// Tribe pawns are generated one at a time until one carries the laser-eye gene, so the loop runs
// as long as none does, and that pawn becomes the caster.
for (int i = 1; caster == null; i++)
{
    Pawn pawn = PawnGenerator.GeneratePawn(new PawnGenerationRequest(tribe));
    bool hasGene = pawn.genes.HasActiveGene(gene);
    Console.WriteLine($"Neolithic pawn {i}: laser-eye gene {hasGene}");
    caster = hasGene ? pawn : null;
}
// These three colony pawns are only printed and never spawned.
for (int i = 1; i <= 3; i++)
{
    Pawn pawn = PawnGenerator.GeneratePawn(new PawnGenerationRequest(colony));
    Console.WriteLine($"Industrial pawn {i}: laser-eye gene {pawn.genes.HasActiveGene(gene)}");
}

GenSpawn.Spawn(caster, new IntVec3(8, 0, 15), map);
// Three pirates stand at x 16 with z 14, 15 and 16, and a fourth at (15, 0, 19); targets[1] is
// (16, 0, 15), on the caster's own row eight cells east.
Pawn[] targets = new[] { 14, 15, 16 }.Select(z => (Pawn)GenSpawn.Spawn(PawnGenerator.GeneratePawn(new PawnGenerationRequest(pirates)), new IntVec3(16, 0, z), map))
    .Append((Pawn)GenSpawn.Spawn(PawnGenerator.GeneratePawn(new PawnGenerationRequest(pirates)), new IntVec3(15, 0, 19), map)).ToArray();
Ability ability = caster.abilities.GetAbility(DefDatabase<AbilityDef>.GetNamed("LaserEyeGene_LaserEyeSweep"));
Console.WriteLine($"AI may target the middle pirate: {ability.AICanTargetNow(targets[1])}");
// Whatever the verb hands to GenDraw.DrawFieldEdges is kept in drawnFieldEdges, which the loop
// below prints.
ability.verb.DrawHighlight(targets[1]);
foreach ((var cells, var color) in GenDraw.drawnFieldEdges)
{
    Console.WriteLine($"Highlight {color}: {string.Join(" ", cells)}");
}

ability.QueueCastingJob(targets[1], LocalTargetInfo.Invalid);
Console.WriteLine($"Caster's job: {caster.jobs.curJob.def.defName}, report: {caster.jobs.curDriver.GetReport()}");
// The job ends once its toils run out or one of its fail conditions holds, and each tick moves the
// stance, ability and job trackers on by one.
while (caster.jobs.curJob != null)
{
    Find.TickManager.DoSingleTick();
}
foreach (Pawn target in targets)
{
    Console.WriteLine($"Pirate at {target.Position}: {100 - target.HitPoints} damage");
}
Console.WriteLine($"Fires: {string.Join(" ", map.things.OfType<Fire>().Select(fire => fire.Position))}");
var mote = map.things.OfType<MoteDualAttached>().First();
// effecters[0] and sustainers[0] are the first of each added to this map.
Console.WriteLine($"Beam motes: {map.things.OfType<MoteDualAttached>().Count()} in {mote.instanceColor}; flecks: {map.flecks.created.Count}; "
    + $"end effecter ticks: {map.effecters[0].ticksRun}; sustainer maintained at tick {map.sustainers[0].lastMaintainTick}");
Console.WriteLine($"Job ended {caster.jobs.lastJobEndCondition}; cooldown {ability.cooldownTicksRemaining} ticks");

string save = Path.Combine(Path.GetTempPath(), "lasereye-example.xml");
// The reload builds a new Game without maps, so Find.Maps stays empty until a fresh map is added
// below.
Host.SaveGame(save);
Host.LoadGame(save);
Console.WriteLine($"Saved and loaded at tick {Find.TickManager.TicksGame}");
Find.Maps.Add(new Map(30, true));
// Ticks until any letter arrives; its look target is then cast to Genepack.
while (Find.LetterStack.letters.Count == 0)
{
    Find.TickManager.DoSingleTick();
}
var letter = Find.LetterStack.letters[0];
var genepack = (Genepack)letter.lookTargets.thing;
Console.WriteLine($"Tick {Find.TickManager.TicksGame}: letter ({letter.def.defName}) {letter.label}: {letter.text}");
Console.WriteLine($"Genepack at {genepack.Position} holds {string.Join(", ", genepack.GeneDefs.Select(gene => gene.defName))}");
Host.SaveGame(save);
Host.LoadGame(save);
// Split [1] starts just after the element name, so the printed text begins with the element's
// attributes, such as Class, and goes on to its saved children.
Console.WriteLine($"Gift state after another save and reload: {File.ReadAllText(save).Split("<GameComponent_LaserEyeGift")[1].Split("</GameComponent_LaserEyeGift>")[0]}");
