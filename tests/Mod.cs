/*
 * Test helpers that load the mod, start a fresh game and map, spawn pawns, give them the laser-eye
 * sweep ability, tick the game and reach private fields through reflection. The static constructor
 * runs once, before the first helper is used, so every test shares one loaded mod. The assembly
 * attribute runs tests one at a time because the helpers change static game state such as
 * Find.Maps.
 */
using System;
using System.IO;
using System.Reflection;
using LaserEyeGeneLib;
using RimWorld;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LaserEyeGeneLib.Tests
{
    // Starts the mod once as the host does, and a new game with a 30x30 home map per test.
    public static class Mod
    {
        static Mod()
        {
            // Refers to the mod's assembly so it is loaded into the process before Host.LoadMod.
            _ = typeof(MainEntry).Assembly.GetName();
            // Resolves to the directory four levels above the test binaries' output directory.
            Host.LoadMod(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../..")));
        }

        public static Map NewGame()
        {
            Host.NewGame();
            var map = new Map(30, true);
            Find.Maps.Add(map);
            return map;
        }

        public static Pawn Spawn(Map map, string factionDef, int x, int z)
        {
            var faction = new Faction { def = DefDatabase<FactionDef>.GetNamed(factionDef) };
            return (Pawn)GenSpawn.Spawn(PawnGenerator.GeneratePawn(new PawnGenerationRequest(faction)), new IntVec3(x, 0, z), map);
        }

        public static Ability_LaserEyeSweep GiveAbility(Pawn pawn)
        {
            pawn.genes.AddGene(DefOfRefs.LaserEyeGene_LaserEye, true);
            return (Ability_LaserEyeSweep)pawn.abilities.GetAbility(DefOfRefs.LaserEyeGene_LaserEyeSweep);
        }

        /// <summary>
        /// MemberwiseClone is shallow, so reference fields still point at the original's objects.
        /// </summary>
        public static T Clone<T>(T original) =>
            (T)typeof(object).GetMethod("MemberwiseClone", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(original, null);

        // An ability on a copy of the def whose verb properties the test tunes.
        public static Ability_LaserEyeSweep TunedAbility(Pawn pawn, Action<AbilityDef, VerbProperties> tune)
        {
            AbilityDef def = Clone(DefOfRefs.LaserEyeGene_LaserEyeSweep);
            // Copies the verb properties too, so tuning them leaves the shared def unchanged.
            def.verbProperties = Clone(def.verbProperties);
            tune(def, def.verbProperties);
            var ability = new Ability_LaserEyeSweep(pawn, def);
            pawn.abilities.abilities.Add(ability);
            return ability;
        }

        public static void TickUntilJobEnds(Pawn pawn)
        {
            // Stops after 1000 ticks even if the job is still running, so the caller should check
            // the result.
            for (int i = 0; i < 1000 && pawn.jobs.curJob != null; i++)
            {
                Find.TickManager.DoSingleTick();
            }
        }

        /// <summary>
        /// Finds only non-public instance fields declared on the runtime type, not private fields
        /// of its base classes.
        /// </summary>
        public static object Field(object target, string name) =>
            target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);

        public static void SetField(object target, string name, object value) =>
            target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
    }
}
