/*
 * Ability subclass for the laser-eye sweep. QueueCastingJob turns a player order into the
 * ability's job and gives it to the pawn as an ordered job. AICanTargetNow decides whether an
 * AI-controlled pawn may aim the sweep at a given target.
 */
using RimWorld;
using Verse;
using Verse.AI;

namespace LaserEyeGeneLib
{
    public class Ability_LaserEyeSweep : Ability
    {
        public Ability_LaserEyeSweep()
        {
        }

        public Ability_LaserEyeSweep(Pawn pawn) : base(pawn)
        {
        }

        public Ability_LaserEyeSweep(Pawn pawn, AbilityDef def) : base(pawn, def)
        {
        }

        /// <summary>
        /// Each guard returns without queuing anything, so a missing pawn, an ability that cannot
        /// cast, or a null job from GetJob drops the order with no feedback.
        /// </summary>
        public override void QueueCastingJob(LocalTargetInfo target, LocalTargetInfo destination)
        {
            if (pawn == null)
            {
                return;
            }

            if (!CanCast)
            {
                return;
            }

            Job job = GetJob(target, destination);
            if (job == null)
            {
                return;
            }

            pawn.jobs.TryTakeOrderedJob(job, JobTag.NoTag, false);
        }

        public override bool AICanTargetNow(LocalTargetInfo target)
        {
            // AI use is refused outright when the def disallows it, the pawn is not on a map, or
            // the ability is still cooling down.
            if (!def.aiCanUse || pawn == null || pawn.Map == null || OnCooldown)
            {
                return false;
            }

            if (!target.IsValid || !target.Cell.InBounds(pawn.Map))
            {
                return false;
            }

            // Cells and non-pawn things pass this check, and only pawns that are not hostile to
            // the caster are rejected.
            if (target.HasThing && target.Thing is Pawn targetPawn && !targetPawn.HostileTo(pawn))
            {
                return false;
            }

            // The distance must fall in the verb's range band, inclusive at both ends, and the
            // verb must also be able to hit the target.
            float distance = pawn.Position.DistanceTo(target.Cell);
            return distance >= verb.verbProps.minRange &&
                   distance <= verb.verbProps.range &&
                   verb.CanHitTarget(target);
        }
    }
}
