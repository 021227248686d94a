/*
 * Harmony prefix on the base Ability.QueueCastingJob that takes over ordering for the ability
 * whose defName is LaserEyeGene_LaserEyeSweep. It builds a job carrying the verb, both targets and
 * the ability, then queues it as an ordered job.
 */
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;

namespace LaserEyeGeneLib
{
    [HarmonyPatch(typeof(Ability), nameof(Ability.QueueCastingJob), new System.Type[] { typeof(LocalTargetInfo), typeof(LocalTargetInfo) })]
    public static class Patch_AbilityQueueCastingJob
    {
        public static bool Prefix(Ability __instance, LocalTargetInfo target, LocalTargetInfo destination)
        {
            if (__instance == null || __instance.def == null || __instance.def.defName != "LaserEyeGene_LaserEyeSweep")
            {
                // Returning true lets the original method run unchanged for every other ability.
                return true;
            }

            Pawn pawn = __instance.pawn;
            if (pawn == null)
            {
                return false;
            }

            if (!__instance.CanCast)
            {
                return false;
            }

            // The job type falls back to the cast-on-thing job when the ability def names none.
            Job job = JobMaker.MakeJob(__instance.def.jobDef ?? JobDefOf.CastAbilityOnThing);
            job.verbToUse = __instance.verb;
            job.targetA = target;
            job.targetB = destination;
            job.ability = __instance;
            pawn.jobs.TryTakeOrderedJob(job, JobTag.NoTag);
            // Returning false skips the original method, including the earlier early exits, so
            // nothing else is queued for this ability.
            return false;
        }
    }
}
