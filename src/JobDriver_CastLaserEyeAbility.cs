/*
 * Job driver for casting the laser-eye ability. It first halts the pawn's movement, then starts
 * the verb on target A with destination B, ending the job as incompletable if there is no verb or
 * the cast does not start. The ability is told casting has begun when the job starts, and a finish
 * action starts its cooldown however the job ends.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;
using Verse.AI;

namespace LaserEyeGeneLib
{
    public class JobDriver_CastLaserEyeAbility : JobDriver_CastVerbOnce
    {
        protected override IEnumerable<Toil> MakeNewToils()
        {
            // Only thing targets can despawn, so cell-targeted casts skip this failure check.
            if (job.GetTarget(TargetIndex.A).HasThing)
            {
                this.FailOnDespawnedOrNull(TargetIndex.A);
            }

            // The job fails only when the ability can neither cast nor is already casting, so a
            // cast that is under way is not cut off.
            this.FailOn(() => !job.ability.CanCast && !job.ability.Casting);
            AddFinishAction(delegate
            {
                if (job.ability != null && job.def.abilityCasting)
                {
                    // The cooldown starts on every job end, successful or not, with a random
                    // length from the def's range.
                    job.ability.StartCooldown(job.ability.def.cooldownTicksRange.RandomInRange);
                }
            });

            Toil stopMoving = ToilMaker.MakeToil("MakeNewToils");
            stopMoving.initAction = delegate
            {
                pawn.pather.StopDead();
            };
            stopMoving.defaultCompleteMode = ToilCompleteMode.Instant;
            yield return stopMoving;

            Toil castVerb = ToilMaker.MakeToil("CastVerb");
            castVerb.initAction = delegate
            {
                LocalTargetInfo target = pawn.jobs.curJob.GetTarget(TargetIndex.A);
                LocalTargetInfo destination = pawn.jobs.curJob.GetTarget(TargetIndex.B);
                if (job.verbToUse == null)
                {
                    pawn.jobs.EndCurrentJob(JobCondition.Incompletable);
                    return;
                }

                // A false result means the verb refused the target, so the job is ended rather
                // than left waiting on a cast that never began.
                if (!job.verbToUse.TryStartCastOn(target, destination, false, false, job.preventFriendlyFire))
                {
                    pawn.jobs.EndCurrentJob(JobCondition.Incompletable);
                }
            };
            castVerb.defaultCompleteMode = ToilCompleteMode.Delay;
            if (job.ability != null && job.ability.def.showCastingProgressBar && job.verbToUse != null)
            {
                // The bar tracks the verb's warmup progress and is only added when the def asks
                // for it and a verb exists.
                castVerb.WithProgressBar(TargetIndex.A, () => job.verbToUse.WarmupProgress);
            }

            yield return castVerb;
        }

        public override void Notify_Starting()
        {
            base.Notify_Starting();
            if (job.ability != null)
            {
                job.ability.Notify_StartedCasting();
            }
        }

        public override string GetReport()
        {
            if (job.ability == null || job.ability.def.targetRequired)
            {
                return base.GetReport();
            }

            // Abilities that need no target get the no-target report built from the verb's label.
            return "UsingVerbNoTarget".Translate(job.verbToUse.ReportLabel);
        }
    }
}
