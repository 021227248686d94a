// Stands in for the game host's job system (Verse.AI) and game content (RimWorld): jobs and
// toils, abilities, factions, genes, body types, fire, drop pods, letters and DefOf bindings.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Verse;
using RimWorld;
using Verse.AI;

namespace Verse.AI
{
    public enum TargetIndex
    {
        A,
        B,
    }

    public enum JobTag
    {
        NoTag,
    }

    public enum JobCondition
    {
        None,
        Succeeded,
        Incompletable,
        InterruptForced,
    }

    public enum ToilCompleteMode
    {
        Instant,
        Delay,
    }

    public class Job
    {
        public JobDef def;
        public LocalTargetInfo targetA, targetB;
        public Verb verbToUse;
        public Ability ability;
        public bool preventFriendlyFire;

        public LocalTargetInfo GetTarget(TargetIndex index) => index == TargetIndex.A ? targetA : targetB;
    }

    public static class JobMaker
    {
        public static Job MakeJob(JobDef def, LocalTargetInfo targetA = default, LocalTargetInfo targetB = default) =>
            new Job { def = def, targetA = targetA, targetB = targetB };
    }

    public class Toil
    {
        public Action initAction;
        public ToilCompleteMode defaultCompleteMode;
        public int defaultDuration;
    }

    public static class ToilMaker
    {
        public static Toil MakeToil(string debugName) => new Toil();
    }

    public static class ToilEffects
    {
        /// <summary>
        /// Returns the toil unchanged, with no bar; RimWorld attaches a progress bar effecter that
        /// shows the given progress.
        /// </summary>
        public static Toil WithProgressBar(this Toil toil, TargetIndex index, Func<float> progress) => toil;
    }

    public static class ToilFailConditions
    {
        public static JobDriver FailOn(this JobDriver driver, Func<bool> condition)
        {
            driver.failConditions.Add(condition);
            return driver;
        }

        public static JobDriver FailOnDespawnedOrNull(this JobDriver driver, TargetIndex index) =>
            driver.FailOn(() => driver.job.GetTarget(index).Thing is not { Spawned: true });
    }

    public abstract class JobDriver
    {
        public Pawn pawn;
        public Job job;
        internal readonly List<Func<bool>> failConditions = new List<Func<bool>>();
        internal readonly List<Action> finishActions = new List<Action>();
        internal List<Toil> toils;
        internal int toilIndex = -1, ticksLeftThisToil;

        protected abstract IEnumerable<Toil> MakeNewToils();

        public virtual void Notify_Starting()
        {
        }

        public virtual string GetReport() => job.def.reportString.Replace("TargetA", job.targetA.Label);

        public void AddFinishAction(Action action) => finishActions.Add(action);

        internal void Start()
        {
            toils = MakeNewToils().ToList();
            Notify_Starting();
            NextToil();
        }

        // Runs each toil's init action; instant toils hand on at once, delay toils wait their ticks.
        internal void NextToil()
        {
            while (pawn.jobs.curDriver == this)
            {
                if (++toilIndex >= toils.Count)
                {
                    pawn.jobs.EndCurrentJob(JobCondition.Succeeded);
                    return;
                }
                Toil toil = toils[toilIndex];
                ticksLeftThisToil = toil.defaultDuration;
                toil.initAction?.Invoke();
                if (toil.defaultCompleteMode != ToilCompleteMode.Instant)
                {
                    return;
                }
            }
        }

        internal void DriverTick()
        {
            if (failConditions.Any(condition => condition()))
            {
                pawn.jobs.EndCurrentJob(JobCondition.Incompletable);
            }
            else if (!pawn.stances.FullBodyBusy && --ticksLeftThisToil <= 0)
            {
                NextToil();
            }
        }
    }

    public abstract class JobDriver_CastVerbOnce : JobDriver
    {
    }

    public class Pawn_JobTracker
    {
        private readonly Pawn pawn;
        public Job curJob;
        public JobDriver curDriver;
        public JobCondition lastJobEndCondition;

        public Pawn_JobTracker(Pawn pawn)
        {
            this.pawn = pawn;
        }

        /// <summary>
        /// The job starts inside this call and tag and requestQueueing are ignored; RimWorld puts
        /// the job in the pawn's queue when requestQueueing is set.
        /// </summary>
        public bool TryTakeOrderedJob(Job job, JobTag tag = JobTag.NoTag, bool requestQueueing = false)
        {
            if (curJob != null)
            {
                EndCurrentJob(JobCondition.InterruptForced);
            }
            curJob = job;
            curDriver = (JobDriver)Activator.CreateInstance(job.def.driverClass);
            curDriver.pawn = pawn;
            curDriver.job = job;
            curDriver.Start();
            return true;
        }

        public void EndCurrentJob(JobCondition condition)
        {
            JobDriver driver = curDriver;
            curJob = null;
            curDriver = null;
            lastJobEndCondition = condition;
            driver?.finishActions.ForEach(action => action());
        }

        public void JobTrackerTick() => curDriver?.DriverTick();
    }
}

namespace RimWorld
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DefOf : Attribute
    {
    }

    public static class DefOfHelper
    {
        /// <summary>
        /// Empty here; RimWorld uses it to warn when a DefOf class is read before its fields are
        /// bound.
        /// </summary>
        public static void EnsureInitializedInCtor(Type defOf)
        {
        }
    }

    [DefOf]
    public static class ThingDefOf
    {
        public static ThingDef Genepack, Human, Fire;
    }

    [DefOf]
    public static class JobDefOf
    {
        public static JobDef CastAbilityOnThing;
    }

    [DefOf]
    public static class LetterDefOf
    {
        public static LetterDef PositiveEvent;
    }

    [DefOf]
    public static class StatDefOf
    {
        public static StatDef Flammability, MaxHitPoints;
    }

    public enum TechLevel
    {
        Undefined,
        Animal,
        Neolithic,
        Medieval,
        Industrial,
        Spacer,
        Ultra,
        Archotech,
    }

    public class FactionDef : Def
    {
        public TechLevel techLevel;
        public bool permanentEnemy;
    }

    public class Faction
    {
        public FactionDef def;

        /// <summary>
        /// Hostility here comes only from permanentEnemy; RimWorld reads the relation kind between
        /// the two factions.
        /// </summary>
        public bool HostileTo(Faction other) => other != this && (def.permanentEnemy || other.def.permanentEnemy);
    }

    public class BodyTypeDef : Def
    {
        public class WoundAnchor
        {
            public string tag;
            public BodyPartGroupDef group;
            public Rot4? rotation;
            public Vector3 offset;
            public float range;
        }

        public List<WoundAnchor> woundAnchors;
    }

    public static class PawnDrawUtility
    {
        public static bool AnchorUsable(Pawn pawn, BodyTypeDef.WoundAnchor anchor, Rot4 rotation) =>
            anchor.rotation == null || anchor.rotation == rotation;

        public static void CalcAnchorData(Pawn pawn, BodyTypeDef.WoundAnchor anchor, Rot4 rotation, out Vector3 anchorOffset, out float range)
        {
            anchorOffset = anchor.offset;
            range = anchor.range;
        }
    }

    public class AbilityDef : Def
    {
        public Type abilityClass = typeof(Ability);
        public bool aiCanUse, targetRequired = true, showCastingProgressBar;
        public IntRange cooldownTicksRange;
        public JobDef jobDef;
        public VerbProperties verbProperties;
    }

    public class Ability
    {
        public Pawn pawn;
        public AbilityDef def;
        public Verb verb;
        public int cooldownTicksRemaining, lastCastTick = -1;

        public Ability()
        {
        }

        public Ability(Pawn pawn)
        {
            this.pawn = pawn;
        }

        public Ability(Pawn pawn, AbilityDef def) : this(pawn)
        {
            this.def = def;
            verb = (Verb)Activator.CreateInstance(def.verbProperties.verbClass);
            verb.caster = pawn;
            verb.verbProps = def.verbProperties;
            verb.DirectOwner = this;
        }

        public bool OnCooldown => cooldownTicksRemaining > 0;
        public bool CanCast => !OnCooldown;
        public bool Casting => verb.state == VerbState.Bursting || pawn.stances.curStance?.verb == verb;

        public Job GetJob(LocalTargetInfo target, LocalTargetInfo destination)
        {
            Job job = JobMaker.MakeJob(def.jobDef ?? JobDefOf.CastAbilityOnThing, target, destination);
            job.verbToUse = verb;
            job.ability = this;
            return job;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void QueueCastingJob(LocalTargetInfo target, LocalTargetInfo destination)
        {
            if (CanCast)
            {
                pawn.jobs.TryTakeOrderedJob(GetJob(target, destination), JobTag.NoTag);
            }
        }

        public virtual bool AICanTargetNow(LocalTargetInfo target) => false;

        public void StartCooldown(int ticks) => cooldownTicksRemaining = ticks;

        public void Notify_StartedCasting() => lastCastTick = Find.TickManager.TicksGame;

        public void AbilityTick()
        {
            if (cooldownTicksRemaining > 0)
            {
                cooldownTicksRemaining--;
            }
            verb.VerbTick();
        }
    }

    public class Pawn_AbilityTracker
    {
        private readonly Pawn pawn;
        public readonly List<Ability> abilities = new List<Ability>();

        public Pawn_AbilityTracker(Pawn pawn)
        {
            this.pawn = pawn;
        }

        public void GainAbility(AbilityDef def)
        {
            if (GetAbility(def) == null)
            {
                abilities.Add((Ability)Activator.CreateInstance(def.abilityClass, pawn, def));
            }
        }

        public Ability GetAbility(AbilityDef def) => abilities.FirstOrDefault(ability => ability.def == def);

        public void AbilitiesTick() => abilities.ForEach(ability => ability.AbilityTick());
    }

    public class Genepack : Thing
    {
        public List<GeneDef> GeneDefs;

        public void Initialize(List<GeneDef> genes) => GeneDefs = genes;
    }

    public class Fire : Thing
    {
        public float fireSize;
        public Thing parent;
    }

    public static class FireUtility
    {
        public static bool CanEverAttachFire(this Thing thing) => !thing.Destroyed && thing.GetStatValue(StatDefOf.Flammability) > 0f;

        public static void TryAttachFire(this Thing thing, float fireSize, Thing instigator)
        {
            if (thing.CanEverAttachFire() && !thing.Map.things.OfType<Fire>().Any(fire => fire.parent == thing))
            {
                SpawnFire(thing.Position, thing.Map, fireSize).parent = thing;
            }
        }

        // Starts a fire in a cell that has none.
        public static bool TryStartFireIn(IntVec3 cell, Map map, float fireSize, Thing instigator, SimpleCurve flammabilityChanceCurve = null)
        {
            if (map.ThingsAt(cell).Any(thing => thing is Fire))
            {
                return false;
            }
            SpawnFire(cell, map, fireSize);
            return true;
        }

        private static Fire SpawnFire(IntVec3 cell, Map map, float fireSize)
        {
            var fire = (Fire)ThingMaker.MakeThing(ThingDefOf.Fire);
            fire.fireSize = fireSize;
            GenSpawn.Spawn(fire, cell, map);
            return fire;
        }
    }

    public static class StatExtension
    {
        /// <summary>
        /// Reads the def's base value or the stat's default, with no stat worker, parts or
        /// equipment applied as RimWorld does.
        /// </summary>
        public static float GetStatValue(this Thing thing, StatDef stat) =>
            thing.def.statBases.FirstOrDefault(modifier => modifier.stat == stat)?.value ?? stat.defaultBaseValue;
    }

    public static class CoverUtility
    {
        // A thing shares its cell with something that fills it.
        public static bool ThingCovered(Thing thing, Map map) =>
            map.ThingsAt(thing.Position).Any(other => other != thing && other.def.fillPercent >= 1f);
    }

    public class BattleLogEntry_RangedImpact : LogEntry
    {
        public BattleLogEntry_RangedImpact(Thing initiator, Thing recipient, Thing originalTarget, ThingDef weaponDef,
            ThingDef projectileDef, ThingDef coverDef)
        {
        }
    }

    public static class DropPodUtility
    {
        // Each thing lands on the free in-bounds cell nearest the given cell.
        public static void DropThingsNear(IntVec3 dropCenter, Map map, IEnumerable<Thing> things, int openDelay = 110,
            bool canInstaDropDuringInit = false, bool leaveSlag = false, bool canRoofPunch = true, bool forbid = true)
        {
            foreach (Thing thing in things)
            {
                // Nothing lands by pod: each thing spawns at once, so openDelay, leaveSlag,
                // canRoofPunch and forbid have no effect; RimWorld drops the things in pods that
                // open later.
                IntVec3 cell = Enumerable.Range(0, map.Size.x * map.Size.z)
                    .Select(i => new IntVec3(i % map.Size.x, 0, i / map.Size.x))
                    .Where(c => !map.ThingsAt(c).Any())
                    .OrderBy(c => c.DistanceTo(dropCenter)).First();
                GenSpawn.Spawn(thing, cell, map);
            }
        }
    }

    public readonly struct TaggedString
    {
        private readonly string text;

        public TaggedString(string text)
        {
            this.text = text;
        }

        public static implicit operator TaggedString(string text) => new TaggedString(text);
        public static implicit operator string(TaggedString tagged) => tagged.text;
        public override string ToString() => text;
    }

    public class LookTargets
    {
        public readonly Thing thing;

        public LookTargets(Thing thing)
        {
            this.thing = thing;
        }
    }

    public class LetterStack
    {
        public readonly List<(TaggedString label, TaggedString text, LetterDef def, LookTargets lookTargets)> letters =
            new List<(TaggedString, TaggedString, LetterDef, LookTargets)>();

        public void ReceiveLetter(TaggedString label, TaggedString text, LetterDef def, LookTargets lookTargets) =>
            letters.Add((label, text, def, lookTargets));
    }
}
