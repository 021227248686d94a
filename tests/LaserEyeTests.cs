/*
 * xUnit tests for the laser eye gene library. Each test starts a fresh game with Mod.NewGame,
 * spawns pawns on grid cells with Mod.Spawn and grants the sweep ability, either as configured or
 * tuned through Mod.TunedAbility. It then advances Find.TickManager and checks jobs, hit points,
 * fires, letters or vectors. The tests cover the Harmony patches and def binding, ordering and AI
 * targeting, the casting job, beam damage and save/load, granting the gene at pawn generation, the
 * scheduled genepack gift, and eye positions and laser colour.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;
using Xunit;

namespace LaserEyeGeneLib.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartAppliesBothPatches()
        {
            // The owner string must equal the library's Harmony id, and both the QueueCastingJob
            // prefix and the GeneratePawn postfix must be registered under it.
            Mod.NewGame();
            Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(Ability), nameof(Ability.QueueCastingJob))).Prefixes,
                patch => patch.owner == "com.local.rimworld.lasereyegene");
            Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(PawnGenerator), nameof(PawnGenerator.GeneratePawn))).Postfixes,
                patch => patch.owner == "com.local.rimworld.lasereyegene");
        }

        [Fact]
        public void DefsAreBound()
        {
            Mod.NewGame();
            AbilityDef ability = DefOfRefs.LaserEyeGene_LaserEyeSweep;
            // Assert.Same checks that the DefOfRefs fields hold the database instances themselves,
            // not equal copies.
            Assert.Same(DefDatabase<GeneDef>.GetNamed("LaserEyeGene_LaserEye"), DefOfRefs.LaserEyeGene_LaserEye);
            Assert.Same(DefDatabase<AbilityDef>.GetNamed("LaserEyeGene_LaserEyeSweep"), ability);
            Assert.Equal(typeof(Ability_LaserEyeSweep), ability.abilityClass);
            Assert.Equal(typeof(Verb_LaserEyeSweep), ability.verbProperties.verbClass);
            Assert.Equal(typeof(JobDriver_CastLaserEyeAbility), ability.jobDef.driverClass);
            // Because the gene lists the ability, a pawn that gains the gene also gains the sweep,
            // as GeneTests checks for every gifted pawn.
            Assert.Contains(ability, DefOfRefs.LaserEyeGene_LaserEye.abilities);
        }
    }

    public class AbilityTests
    {
        [Fact]
        public void OrderQueuesTheAbilityJob()
        {
            Map map = Mod.NewGame();
            Pawn caster = Mod.Spawn(map, "PlayerColony", 5, 5), target = Mod.Spawn(map, "Pirate", 5, 15);
            Ability_LaserEyeSweep ability = Mod.GiveAbility(caster);
            // A forced order on the verb must become a casting job that uses this verb and
            // ability, with no second target.
            ability.verb.OrderForceTarget(target);
            Job job = caster.jobs.curJob;
            Assert.Equal((ability.def.jobDef, ability.verb, target, false, ability),
                (job.def, job.verbToUse, job.targetA.Thing, job.targetB.IsValid, job.ability));

            // A plain Ability sharing the def also gets the def's jobDef, its own verb, and the
            // second target kept as the cell (6, 6).
            var plain = new Ability(caster, ability.def);
            plain.QueueCastingJob(target, new IntVec3(6, 0, 6));
            job = caster.jobs.curJob;
            Assert.Equal((ability.def.jobDef, plain.verb, target, new IntVec3(6, 0, 6), plain),
                (job.def, job.verbToUse, job.targetA.Thing, job.targetB.Cell, job.ability));
        }

        [Fact]
        public void OrdersOnCooldownAreDroppedAndOtherAbilitiesKeepTheOriginal()
        {
            Map map = Mod.NewGame();
            Pawn caster = Mod.Spawn(map, "PlayerColony", 5, 5), target = Mod.Spawn(map, "Pirate", 5, 15);
            Ability_LaserEyeSweep ability = Mod.GiveAbility(caster);
            var plain = new Ability(caster, ability.def);
            // Both the subclass and a plain Ability of this def are put on cooldown, and neither
            // queues a job. The cooldown check therefore keys on the def rather than the Ability
            // class.
            ability.StartCooldown(100);
            plain.StartCooldown(100);
            ability.QueueCastingJob(target, LocalTargetInfo.Invalid);
            plain.QueueCastingJob(target, LocalTargetInfo.Invalid);
            Assert.Null(caster.jobs.curJob);

            // Only the defName differs, so this ability is handled by the unpatched path and
            // queues normally.
            AbilityDef otherDef = Mod.Clone(ability.def);
            otherDef.defName = "OtherAbility";
            var other = new Ability(caster, otherDef);
            other.QueueCastingJob(target, LocalTargetInfo.Invalid);
            Assert.Same(other, caster.jobs.curJob.ability);
        }

        [Fact]
        public void AiTargetsAHostilePawnInRange()
        {
            Map map = Mod.NewGame();
            Ability_LaserEyeSweep ability = Mod.GiveAbility(Mod.Spawn(map, "PlayerColony", 5, 5));
            Assert.True(ability.AICanTargetNow(Mod.Spawn(map, "Pirate", 5, 15)));
        }

        [Fact]
        public void AiRefusesEachBadTarget()
        {
            // The caster stands at z 5, so the targets at z 8, 20, 7 and 21 are 3, 15, 2 and 16
            // cells away. The AI accepts only distances from 3 to 15 inclusive.
            Map map = Mod.NewGame();
            Pawn caster = Mod.Spawn(map, "PlayerColony", 5, 5), target = Mod.Spawn(map, "Pirate", 5, 12);
            Ability_LaserEyeSweep ability = Mod.GiveAbility(caster);
            Assert.True(ability.AICanTargetNow(Mod.Spawn(map, "Pirate", 5, 8)));
            Assert.True(ability.AICanTargetNow(Mod.Spawn(map, "Pirate", 5, 20)));
            Assert.False(ability.AICanTargetNow(Mod.Spawn(map, "Pirate", 5, 7)));
            Assert.False(ability.AICanTargetNow(Mod.Spawn(map, "Pirate", 5, 21)));
            // A pawn of the caster's own faction, an invalid target and a bare cell 35 cells away
            // are all refused.
            Assert.False(ability.AICanTargetNow(Mod.Spawn(map, "PlayerColony", 10, 10)));
            Assert.False(ability.AICanTargetNow(LocalTargetInfo.Invalid));
            Assert.False(ability.AICanTargetNow(new IntVec3(5, 0, 40)));
            // The wall at (8, 5) lies between the caster and the pirate at (12, 5), so line of
            // sight fails even though 7 cells is within range.
            GenSpawn.Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Wall")), new IntVec3(8, 0, 5), map);
            Assert.False(ability.AICanTargetNow(Mod.Spawn(map, "Pirate", 12, 5)));
            Assert.False(Mod.TunedAbility(caster, (def, verb) => def.aiCanUse = false).AICanTargetNow(target));
            ability.StartCooldown(10);
            Assert.False(ability.AICanTargetNow(target));
            // Clearing the cooldown first ensures that despawning the caster is the only reason
            // the last check fails.
            ability.StartCooldown(0);
            caster.DeSpawn();
            Assert.False(ability.AICanTargetNow(target));
        }
    }

    public class CastingJobTests
    {
        [Fact]
        public void CastingJobStopsCastsAndCoolsDown()
        {
            Map map = Mod.NewGame();
            Pawn caster = Mod.Spawn(map, "PlayerColony", 5, 5), target = Mod.Spawn(map, "Pirate", 5, 15);
            Ability_LaserEyeSweep ability = Mod.GiveAbility(caster);
            // A pending destination shows that queuing the cast stops the pawn's movement.
            caster.pather.Destination = new IntVec3(9, 0, 9);
            // The cast tick is stamped when the job is queued, so lastCastTick reads 7 before any
            // tick runs.
            Find.TickManager.TicksGame = 7;
            ability.QueueCastingJob(target, LocalTargetInfo.Invalid);
            Assert.False(caster.pather.Moving);
            Assert.Equal(7, ability.lastCastTick);
            // The report names the target by its label.
            Assert.Equal("sweeping laser eyes across human.", caster.jobs.curDriver.GetReport());
            for (int i = 0; i < 30; i++)
            {
                Find.TickManager.DoSingleTick();
            }
            // After 30 ticks the warmup is half done, which implies a 60 tick warmup.
            Assert.Equal(0.5, ability.verb.WarmupProgress, 2);
            Mod.TickUntilJobEnds(caster);
            Assert.Equal(JobCondition.Succeeded, caster.jobs.lastJobEndCondition);
            // The cooldown is drawn from a range, so only the bounds 2500 to 3000 are checked.
            Assert.InRange(ability.cooldownTicksRemaining, 2500, 3000);
            Assert.True(target.HitPoints < 100);
        }

        [Fact]
        public void JobWithoutVerbOrRefusedEndsIncompletableAndNoTargetReport()
        {
            Map map = Mod.NewGame();
            Pawn caster = Mod.Spawn(map, "PlayerColony", 5, 5);
            Ability_LaserEyeSweep ability = Mod.GiveAbility(caster);
            // A job whose verb was removed ends at once as Incompletable, and the ability still
            // ends up on cooldown.
            Job job = ability.GetJob(new IntVec3(5, 0, 15), LocalTargetInfo.Invalid);
            job.verbToUse = null;
            caster.jobs.TryTakeOrderedJob(job);
            Assert.Equal((null, JobCondition.Incompletable, true), (caster.jobs.curJob, caster.jobs.lastJobEndCondition, ability.OnCooldown));

            ability.StartCooldown(0);
            caster.jobs.lastJobEndCondition = JobCondition.None;
            // The cell at z 25 is 20 cells from the caster, beyond the 15 cell range. The job is
            // refused in the same way and again leaves the ability on cooldown.
            ability.QueueCastingJob(new IntVec3(5, 0, 25), LocalTargetInfo.Invalid);
            Assert.Equal((null, JobCondition.Incompletable, true), (caster.jobs.curJob, caster.jobs.lastJobEndCondition, ability.OnCooldown));

            // With no target required, the report falls back to the ability's own label instead of
            // naming a target.
            Mod.TunedAbility(caster, (def, verb) => def.targetRequired = false).QueueCastingJob(new IntVec3(5, 0, 15), LocalTargetInfo.Invalid);
            Assert.Equal("Using laser eye sweep.", caster.jobs.curDriver.GetReport());
        }
    }

    public class SweepTests
    {
        // Aimed along +z from (5, 5) at (5, 15), the three shots strike (4, 15) twice and then (5, 15);
        // the path cells are (4, 15), (5, 15) and (6, 15), so 3 total damage is 1 a hit, times 10.
        private static Ability_LaserEyeSweep Sweeper(Map map, Action<VerbProperties> tune = null)
        {
            // With no body type the eye offsets come from the fallback, as AnchorTests checks.
            Pawn caster = Mod.Spawn(map, "PlayerColony", 5, 5);
            caster.story.bodyType = null;
            // The baseline removes randomness: no deviation or curvature, a width of 2, flecks on
            // every tick and no fire. This makes the hits and damage exact.
            return Mod.TunedAbility(caster, (def, verb) =>
            {
                (verb.beamMaxDeviation, verb.beamCurvature, verb.beamWidth, verb.beamFullWidthRange) = (0f, 0f, 2f, 0f);
                (verb.burstShotCount, verb.beamTotalDamage, verb.beamFleckChancePerTick) = (3, 3f, 1f);
                (verb.beamSetsGroundOnFire, verb.beamChanceToAttachFire, verb.flammabilityAttachFireChanceCurve) = (false, 0f, null);
                // The per test tweak runs after the baseline, so it can override any of these
                // values.
                tune?.Invoke(verb);
            });
        }

        private static void Sweep(Ability_LaserEyeSweep ability)
        {
            ability.QueueCastingJob(new IntVec3(5, 0, 15), LocalTargetInfo.Invalid);
            Mod.TickUntilJobEnds(ability.pawn);
        }

        [Fact]
        public void BeamSweepsAcrossTheTarget()
        {
            Map map = Mod.NewGame();
            Ability_LaserEyeSweep ability = Sweeper(map);
            Pawn struck = Mod.Spawn(map, "Pirate", 4, 15), onPath = Mod.Spawn(map, "Pirate", 6, 15), offPath = Mod.Spawn(map, "Pirate", 5, 16);
            GenDraw.drawnFieldEdges.Clear();
            ability.verb.DrawHighlight(new IntVec3(5, 0, 15));
            // The highlight on row z 15 covers x 4 to 6, the same three cells as the beam path.
            Assert.Equal(new[] { 4, 5, 6 }, GenDraw.drawnFieldEdges[0].cells.Where(cell => cell.z == 15).Select(cell => cell.x).OrderBy(x => x));
            Sweep(ability);
            // The struck pawn takes 20 from two hits of 10. The pawn on the third path cell takes
            // 10, and the pawn just off the path at (5, 16) takes 5.
            Assert.Equal(new[] { 20, 10, 5 }, new[] { struck, onPath, offPath }.Select(pawn => 100 - pawn.HitPoints));
            Assert.Empty(map.things.OfType<Fire>());
            Color color = LaserEyeColorUtility.GetLaserColor(ability.pawn);
            // Exactly two beam motes are expected, both tinted with the caster's laser colour.
            Assert.Equal(new[] { color, color }, map.things.OfType<MoteDualAttached>().Select(mote => mote.instanceColor));
            Assert.NotEmpty(map.flecks.created);
            // The sweep must have ticked its effecter and maintained its sound sustainer.
            Assert.True(map.effecters[0].ticksRun > 0 && map.sustainers[0].lastMaintainTick > 0);
        }

        [Fact]
        public void WallStopsTheBeam()
        {
            Map map = Mod.NewGame();
            // Line of sight is switched off so the cast starts despite the walls, which leaves the
            // blocking to the beam itself.
            Ability_LaserEyeSweep ability = Sweeper(map, verb => verb.requireLineOfSight = false);
            // The walls run from x 2 to 8 at z 10, across every cell of the beam's path to row 15.
            Thing[] walls = Enumerable.Range(2, 7).Select(x =>
                GenSpawn.Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Wall")), new IntVec3(x, 0, 10), map)).ToArray();
            Pawn behind = Mod.Spawn(map, "Pirate", 5, 15);
            Sweep(ability);
            Assert.Equal(100, behind.HitPoints);
            // Walls start at 300 hit points, so at least one must have absorbed the beam.
            Assert.Contains(walls, wall => wall.HitPoints < 300);
        }

        [Fact]
        public void BeamSetsFires()
        {
            Map map = Mod.NewGame();
            // Every fire chance is set to 1, so both kinds of fire are certain.
            Ability_LaserEyeSweep ability = Sweeper(map, verb =>
                (verb.beamSetsGroundOnFire, verb.beamChanceToStartFire, verb.beamChanceToAttachFire) = (true, 1f, 1f));
            Pawn struck = Mod.Spawn(map, "Pirate", 4, 15);
            Sweep(ability);
            Assert.Contains(map.things.OfType<Fire>(), fire => fire.parent == struck);
            // The ground fire appears at (5, 16), a cell next to the aimed cell and off the three
            // path cells.
            Assert.Contains(map.things.OfType<Fire>(), fire => fire.parent == null && fire.Position == new IntVec3(5, 0, 16));
        }

        [Fact]
        public void SweepResumesAfterSaveAndLoad()
        {
            Map map = Mod.NewGame();
            Ability_LaserEyeSweep ability = Sweeper(map);
            Pawn onPath = Mod.Spawn(map, "Pirate", 6, 15);
            // The cast is started on the verb directly, without a job. 62 ticks is 2 past the 60
            // tick warmup, so saving happens in the middle of the burst.
            ability.verb.TryStartCastOn(new IntVec3(5, 0, 15), LocalTargetInfo.Invalid);
            for (int i = 0; i < 62; i++)
            {
                Find.TickManager.DoSingleTick();
            }
            string save = Path.GetTempFileName();
            Scribe.Save(save, ability.verb);
            var resumed = new Ability_LaserEyeSweep(ability.pawn, ability.def);
            Scribe.Load(save, resumed.verb);
            // The reloaded ability replaces the last entry in the pawn's list so that ticking
            // drives the restored verb.
            ability.pawn.abilities.abilities[^1] = resumed;
            Mod.TickUntilJobEnds(ability.pawn);
            for (int i = 0; i < 20; i++)
            {
                Find.TickManager.DoSingleTick();
            }
            // The pawn on the path ends at 90, the same 10 damage as an uninterrupted sweep, so
            // resuming neither repeats nor skips the burst.
            Assert.Equal((VerbState.Idle, 90), (resumed.verb.state, onPath.HitPoints));
        }
    }

    public class GeneTests
    {
        /// <summary>
        /// A null faction def produces a pawn with no faction.
        /// </summary>
        private static Pawn Generate(string factionDef) => PawnGenerator.GeneratePawn(new PawnGenerationRequest(
            factionDef == null ? null : new Faction { def = DefDatabase<FactionDef>.GetNamed(factionDef) }));

        [Fact]
        public void AboutHalfOfNeolithicPawnsGainTheGene()
        {
            Mod.NewGame();
            // 200 tribal pawns are generated, and the bounds 60 to 140 allow for chance around one
            // half.
            Pawn[] gifted = Enumerable.Range(0, 200).Select(i => Generate("TribeCivil"))
                .Where(pawn => pawn.genes.Xenogenes.Any(gene => gene.def == DefOfRefs.LaserEyeGene_LaserEye)).ToArray();
            Assert.InRange(gifted.Length, 60, 140);
            Assert.All(gifted, pawn => Assert.NotNull(pawn.abilities.GetAbility(DefOfRefs.LaserEyeGene_LaserEyeSweep)));
        }

        [Fact]
        public void GeneNeverForHigherTechNoFactionOrTwice()
        {
            Mod.NewGame();
            // Neither player colony pawns nor pawns without a faction get the gene in 100 tries.
            Assert.DoesNotContain(Enumerable.Range(0, 50).SelectMany(i => new[] { Generate("PlayerColony"), Generate(null) }),
                pawn => pawn.genes.HasActiveGene(DefOfRefs.LaserEyeGene_LaserEye));
            Pawn pawn = Generate("TribeCivil");
            for (int i = 0; i < 20; i++)
            {
                // Running the postfix 20 times on one pawn must not stack copies: it leaves at
                // most one xenogene and the gene active.
                Patch_PawnGeneratorLaserEyeGene.Postfix(pawn);
            }
            Assert.True(pawn.genes.Xenogenes.Count <= 1);
            Assert.True(pawn.genes.HasActiveGene(DefOfRefs.LaserEyeGene_LaserEye));
        }
    }

    public class GiftTests
    {
        /// <summary>
        /// Single also asserts that the game holds exactly one gift component.
        /// </summary>
        private static GameComponent_LaserEyeGift Gift => Current.Game.components.OfType<GameComponent_LaserEyeGift>().Single();

        private static void TickTo(int tick)
        {
            while (Find.TickManager.TicksGame < tick)
            {
                Find.TickManager.DoSingleTick();
            }
        }

        [Fact]
        public void GiftArrivesAtTheScheduledCheck()
        {
            Map map = Mod.NewGame();
            // The private scheduled tick is read by reflection and must fall between 300000 and
            // 600000.
            int scheduled = (int)Mod.Field(Gift, "scheduledTick");
            Assert.InRange(scheduled, 300000, 600000);
            Find.TickManager.TicksGame = scheduled - 1;
            // Ticking to 250 past the scheduled tick is enough for the check to run and deliver
            // the gift.
            TickTo(scheduled + 250);
            var letter = Assert.Single(Find.LetterStack.letters);
            var genepack = (Genepack)letter.lookTargets.thing;
            // The gift is a genepack dropped at the map centre and announced with a positive event
            // letter pointing at it.
            Assert.Equal((LetterDefOf.PositiveEvent, map.Center), (letter.def, genepack.Position));
            Assert.Equal(new[] { DefOfRefs.LaserEyeGene_LaserEye }, genepack.GeneDefs);
        }

        [Fact]
        public void GiftWaitsForTheCheckRetriesWithoutMapAndSurvivesReload()
        {
            Mod.NewGame();
            // With no maps, the check must wait rather than deliver.
            Find.Maps.Clear();
            Mod.SetField(Gift, "scheduledTick", 1001);
            Find.TickManager.TicksGame = 1000;
            string save = Path.GetTempFileName();
            Host.SaveGame(save);
            Host.LoadGame(save);
            // Save and load keep the scheduled tick.
            Assert.Equal(1001, Mod.Field(Gift, "scheduledTick"));
            TickTo(1250);
            // At tick 1250 the check has run with no map, so nothing is delivered yet.
            Assert.Empty(Find.LetterStack.letters);
            Find.Maps.Add(new Map(30, true));
            // Once a map exists, delivery still waits for the next check at 1500, 250 ticks later,
            // and not for the tick the map appears.
            TickTo(1499);
            Assert.Empty(Find.LetterStack.letters);
            TickTo(1500);
            Assert.Single(Find.LetterStack.letters);
            Host.SaveGame(save);
            Host.LoadGame(save);
            Find.Maps.Add(new Map(30, true));
            // After delivery and another reload, no letter appears by tick 3000, so the gift is
            // not sent again.
            TickTo(3000);
            Assert.Empty(Find.LetterStack.letters);
        }
    }

    public class AnchorTests
    {
        private static void AssertEyes(Pawn pawn, Rot4 rotation, Vector3 left, Vector3 right)
        {
            // Offsets are compared within 1e-4, and the actual values appear in the failure
            // message.
            LaserEyeAnchorUtility.GetEyeOffsets(pawn, rotation, Vector3.forward, out Vector3 actualLeft, out Vector3 actualRight);
            Assert.True((actualLeft - left).magnitude < 1e-4f && (actualRight - right).magnitude < 1e-4f, $"{actualLeft} {actualRight}");
        }

        [Fact]
        public void EyesFromBothAnchorsAndAFixedColour()
        {
            Map map = Mod.NewGame();
            Pawn pawn = Mod.Spawn(map, "PlayerColony", 5, 5);
            // Facing south with the default body, the eyes sit 0.1 either side of centre at z 0.2.
            AssertEyes(pawn, Rot4.South, new Vector3(-0.1f, 0f, 0.2f), new Vector3(0.1f, 0f, 0.2f));
            Color color = LaserEyeColorUtility.GetLaserColor(pawn);
            // The colour stays the same across calls, is fully opaque, and its brightest channel
            // is at least 0.9. A null pawn gets plain red.
            Assert.Equal(color, LaserEyeColorUtility.GetLaserColor(pawn));
            Assert.True(color.a == 1f && Math.Max(color.r, Math.Max(color.g, color.b)) >= 0.9f);
            Assert.Equal(Color.red, LaserEyeColorUtility.GetLaserColor(null));
        }

        [Fact]
        public void EyesFromOneAnchorTheHeadOrTheFallback()
        {
            Map map = Mod.NewGame();
            Pawn pawn = Mod.Spawn(map, "PlayerColony", 5, 5);
            // Facing north with the default body, the eyes sit 0.09 either side at z 0.25.
            AssertEyes(pawn, Rot4.North, new Vector3(-0.09f, 0f, 0.25f), new Vector3(0.09f, 0f, 0.25f));
            pawn.story.bodyType = new BodyTypeDef
            {
                woundAnchors = new() { new BodyTypeDef.WoundAnchor { tag = "LeftEye", offset = new Vector3(0.2f, 0f, 0.1f) } },
            };
            // With only a LeftEye anchor at x 0.2, the eyes are placed 0.09 either side of it: 0.2
            // − 0.09 = 0.11 and 0.2 + 0.09 = 0.29.
            AssertEyes(pawn, Rot4.North, new Vector3(0.11f, 0f, 0.1f), new Vector3(0.29f, 0f, 0.1f));
            pawn.story.bodyType = null;
            // With no body type, the fallback keeps the 0.09 spacing but raises the eyes to z 0.3.
            AssertEyes(pawn, Rot4.North, new Vector3(-0.09f, 0f, 0.3f), new Vector3(0.09f, 0f, 0.3f));
        }
    }
}
