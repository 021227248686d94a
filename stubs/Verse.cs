// Stands in for the game host's core (Verse): defs, things, pawns, maps, jobs, verbs, randomness,
// sight lines and saving, each doing the plain work the mod's calls need. Rendering and sound only
// record what they are given.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml;
using RimWorld;
using UnityEngine;
using Verse.AI;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartupAttribute : Attribute
    {
    }

    public struct IntVec3
    {
        public int x, y, z;

        public IntVec3(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static readonly IntVec3 Invalid = new IntVec3(-1000, -1000, -1000);
        public bool IsValid => y >= -500;
        public float LengthHorizontal => (float)Math.Sqrt(x * x + z * z);
        public float AngleFlat => ToVector3().AngleFlat();
        public Vector3 ToVector3() => new Vector3(x, y, z);
        public Vector3 ToVector3Shifted() => new Vector3(x + 0.5f, y, z + 0.5f);
        public float DistanceTo(IntVec3 other) => (this - other).LengthHorizontal;

        public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static IntVec3 operator -(IntVec3 a, IntVec3 b) => new IntVec3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static bool operator ==(IntVec3 a, IntVec3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(IntVec3 a, IntVec3 b) => !(a == b);
        public override bool Equals(object obj) => obj is IntVec3 other && this == other;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"({x}, {y}, {z})";
    }

    public struct Rot4
    {
        private readonly byte rot;

        private Rot4(byte rot)
        {
            this.rot = rot;
        }

        public static readonly Rot4 North = new Rot4(0), East = new Rot4(1), South = new Rot4(2), West = new Rot4(3);
        public IntVec3 FacingCell => GenAdj.CardinalDirections[rot];
        public static bool operator ==(Rot4 a, Rot4 b) => a.rot == b.rot;
        public static bool operator !=(Rot4 a, Rot4 b) => a.rot != b.rot;
        public override bool Equals(object obj) => obj is Rot4 other && this == other;
        public override int GetHashCode() => rot;
    }

    public static class GenAdj
    {
        public static readonly IntVec3[] CardinalDirections =
        {
            new IntVec3(0, 0, 1), new IntVec3(1, 0, 0), new IntVec3(0, 0, -1), new IntVec3(-1, 0, 0),
        };
    }

    public static class Vector3Utility
    {
        public static Vector3 Yto0(this Vector3 v) => new Vector3(v.x, 0f, v.z);
        public static float MagnitudeHorizontal(this Vector3 v) => (float)Math.Sqrt(v.x * v.x + v.z * v.z);
        public static IntVec3 ToIntVec3(this Vector3 v) => new IntVec3((int)Math.Floor(v.x), (int)Math.Floor(v.y), (int)Math.Floor(v.z));

        // Turns clockwise seen from above: +z rotated by 90 becomes +x.
        public static Vector3 RotatedBy(this Vector3 v, float angle)
        {
            double rad = angle * Math.PI / 180.0;
            float cos = (float)Math.Cos(rad), sin = (float)Math.Sin(rad);
            return new Vector3(v.x * cos + v.z * sin, v.y, v.z * cos - v.x * sin);
        }

        // Degrees clockwise from +z, in [0, 360).
        public static float AngleFlat(this Vector3 v) => (float)((Math.Atan2(v.x, v.z) * 180.0 / Math.PI + 360.0) % 360.0);
    }

    public static class Rand
    {
        private static Random random = new Random();

        public static int Seed
        {
            set => random = new Random(value);
        }

        public static float Value => (float)random.NextDouble();
        public static bool Chance(float chance) => chance >= 1f || (chance > 0f && Value < chance);
        public static int RangeInclusive(int min, int max) => random.Next(min, max + 1);
        public static int Range(int min, int maxExclusive) => maxExclusive <= min ? min : random.Next(min, maxExclusive);
        public static float Range(float min, float max) => min + (max - min) * Value;
        public static float ValueSeeded(int seed) => (float)new Random(seed).NextDouble();
        public static float RangeSeeded(float min, float max, int seed) => min + (max - min) * ValueSeeded(seed);
    }

    public struct IntRange
    {
        public int min, max;

        public IntRange(int min, int max)
        {
            this.min = min;
            this.max = max;
        }

        public int RandomInRange => Rand.RangeInclusive(min, max);
    }

    public struct FloatRange
    {
        public float min, max;

        public FloatRange(float min, float max)
        {
            this.min = min;
            this.max = max;
        }

        public float RandomInRange => Rand.Range(min, max);
    }

    public struct CurvePoint
    {
        public float x, y;

        public CurvePoint(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public class SimpleCurve
    {
        public List<CurvePoint> points = new List<CurvePoint>();

        // Linear between points, held flat beyond the ends.
        public float Evaluate(float x)
        {
            if (points.Count == 0)
            {
                return 0f;
            }
            if (x <= points[0].x)
            {
                return points[0].y;
            }
            for (int i = 1; i < points.Count; i++)
            {
                if (x <= points[i].x)
                {
                    CurvePoint a = points[i - 1], b = points[i];
                    return a.y + (b.y - a.y) * (x - a.x) / (b.x - a.x);
                }
            }
            return points[points.Count - 1].y;
        }
    }

    public static class GenCollection
    {
        public static T RandomElementWithFallback<T>(this IEnumerable<T> source, T fallback = default)
        {
            List<T> list = source.ToList();
            return list.Count == 0 ? fallback : list[Rand.Range(0, list.Count)];
        }
    }

    public class Def
    {
        public string defName;
        public string label;
    }

    public class StatDef : Def
    {
        public float defaultBaseValue;
    }

    public class StatModifier
    {
        public StatDef stat;
        public float value;
    }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(Thing);
        public bool useHitPoints;
        public float fillPercent;
        public List<StatModifier> statBases = new List<StatModifier>();
    }

    public class DamageDef : Def
    {
        public int defaultDamage;
        public float defaultArmorPenetration;
    }

    public class FleckDef : Def
    {
    }

    public class SoundDef : Def
    {
    }

    public class LetterDef : Def
    {
    }

    public class BodyPartGroupDef : Def
    {
    }

    public class GeneDef : Def
    {
        public List<AbilityDef> abilities = new List<AbilityDef>();
    }

    public class JobDef : Def
    {
        public Type driverClass;
        public bool abilityCasting;
        public string reportString = "";
    }

    public class EffecterDef : Def
    {
        public int maintainTicks = 1;

        public Effecter Spawn(IntVec3 cell, Map map, Vector3 offset)
        {
            var effecter = new Effecter { def = this, offset = offset, ticksLeft = maintainTicks };
            map.effecters.Add(effecter);
            return effecter;
        }
    }

    public static class DefDatabase<T> where T : Def
    {
        public static IEnumerable<T> AllDefs => Host.defs.OfType<T>();
        /// <summary>
        /// A missing name makes First throw; RimWorld's GetNamed logs an error and returns null.
        /// </summary>
        public static T GetNamed(string defName) => AllDefs.First(def => def.defName == defName);
    }

    public static class Translator
    {
        public static TaggedString Translate(this string key, params object[] args) =>
            string.Format(CultureInfo.InvariantCulture, Host.keyed.TryGetValue(key, out string text) ? text : key, args);
    }

    public class VerbProperties
    {
        public Type verbClass;
        public string label;
        public float range, minRange, warmupTime, beamWidth, beamFullWidthRange, beamMaxDeviation, beamCurvature;
        public float beamTotalDamage, beamChanceToStartFire, beamChanceToAttachFire, beamFleckChancePerTick, beamStartOffset;
        public int burstShotCount = 1, ticksBetweenBurstShots = 1;
        public bool requireLineOfSight = true, stopBurstWithoutLos, beamTargetsGround, beamCantHitWithinMinRange;
        public bool beamHitsNeighborCells, beamHitsNeighborCellsRequiresLOS, beamSetsGroundOnFire;
        public DamageDef beamDamageDef;
        public FloatRange beamFireSizeRange;
        public SimpleCurve flammabilityAttachFireChanceCurve, beamLineFleckChanceCurve;
        public ThingDef beamMoteDef;
        public FleckDef beamGroundFleckDef, beamLineFleckDef;
        public EffecterDef beamEndEffecterDef;
        public SoundDef soundCastBeam;
        public Color? highlightColor, secondaryHighlightColor;
    }

    public class Thing
    {
        private static int nextID;

        public ThingDef def;
        public int thingIDNumber = nextID++;
        public IntVec3 Position;
        public Rot4 Rotation;
        public Map Map;
        public int HitPoints;
        public bool Destroyed;
        public Faction Faction { get; set; }
        public bool Spawned => Map != null;
        public string Label => def.label;
        public virtual Vector3 DrawPos => Position.ToVector3Shifted();

        public bool HostileTo(Thing other) => Faction != null && other?.Faction != null && Faction.HostileTo(other.Faction);

        public virtual void Tick()
        {
        }

        /// <summary>
        /// The rounded amount comes straight off HitPoints, with no armor, body parts or damage
        /// worker; in RimWorld a pawn's damage goes to its health rather than its HitPoints.
        /// </summary>
        public DamageWorker.DamageResult TakeDamage(DamageInfo dinfo)
        {
            int dealt = (int)Math.Round(dinfo.Amount);
            HitPoints -= dealt;
            if (HitPoints <= 0)
            {
                DeSpawn();
                Destroyed = true;
            }
            return new DamageWorker.DamageResult { totalDamageDealt = dealt };
        }

        public void DeSpawn()
        {
            Map?.things.Remove(this);
            Map = null;
        }
    }

    public class Mote : Thing
    {
        public Color instanceColor;
    }

    public class MoteDualAttached : Mote
    {
        public TargetInfo targetA, targetB;
        public Vector3 offsetA, offsetB;
        public int lastMaintainTick = -1;

        public void UpdateTargets(TargetInfo a, TargetInfo b, Vector3 offsetA, Vector3 offsetB)
        {
            targetA = a;
            targetB = b;
            this.offsetA = offsetA;
            this.offsetB = offsetB;
        }

        public void Maintain() => lastMaintainTick = Find.TickManager.TicksGame;
    }

    public static class MoteMaker
    {
        public static MoteDualAttached MakeInteractionOverlay(ThingDef moteDef, TargetInfo a, TargetInfo b)
        {
            var mote = (MoteDualAttached)ThingMaker.MakeThing(moteDef);
            mote.UpdateTargets(a, b, Vector3.zero, Vector3.zero);
            GenSpawn.Spawn(mote, a.Cell, a.Map);
            return mote;
        }
    }

    public struct FleckCreationData
    {
        public FleckDef def;
        public Vector3 spawnPosition;
        public Color? instanceColor;
    }

    public class FleckManager
    {
        public readonly List<FleckCreationData> created = new List<FleckCreationData>();

        public void CreateFleck(FleckCreationData data) => created.Add(data);
    }

    public static class FleckMaker
    {
        public static FleckCreationData GetDataStatic(Vector3 loc, Map map, FleckDef def) =>
            new FleckCreationData { def = def, spawnPosition = loc };

        public static void Static(Vector3 loc, Map map, FleckDef def) => map.flecks.CreateFleck(GetDataStatic(loc, map, def));
    }

    public class Effecter
    {
        public EffecterDef def;
        public Vector3 offset;
        public int ticksLeft, ticksRun;
        public bool cleanedUp;

        /// <summary>
        /// Only counts ticks; RimWorld's effecter spawns the motes and flecks its def lists.
        /// </summary>
        public void EffectTick(TargetInfo a, TargetInfo b) => ticksRun++;

        public void Cleanup() => cleanedUp = true;
    }

    public static class GenDraw
    {
        public static readonly List<(List<IntVec3> cells, Color color)> drawnFieldEdges = new List<(List<IntVec3>, Color)>();

        public static void DrawFieldEdges(List<IntVec3> cells, Color color) => drawnFieldEdges.Add((cells, color));
    }

    public static class ThingMaker
    {
        public static Thing MakeThing(ThingDef def)
        {
            var thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            thing.HitPoints = (int)thing.GetStatValue(StatDefOf.MaxHitPoints);
            return thing;
        }
    }

    public static class GenSpawn
    {
        /// <summary>
        /// Only sets position and map and adds the thing to the list; RimWorld's GenSpawn also
        /// calls SpawnSetup and registers the thing with the map's grids and tickers.
        /// </summary>
        public static Thing Spawn(Thing thing, IntVec3 cell, Map map)
        {
            thing.Position = cell;
            thing.Map = map;
            map.things.Add(thing);
            return thing;
        }
    }

    public class Map
    {
        public IntVec3 Size;
        public bool IsPlayerHome;
        public readonly List<Thing> things = new List<Thing>();
        public readonly FleckManager flecks = new FleckManager();
        public readonly List<Effecter> effecters = new List<Effecter>();
        public readonly List<Sound.Sustainer> sustainers = new List<Sound.Sustainer>();

        public Map(int size, bool isPlayerHome)
        {
            Size = new IntVec3(size, 1, size);
            IsPlayerHome = isPlayerHome;
        }

        public IntVec3 Center => new IntVec3(Size.x / 2, 0, Size.z / 2);

        public IEnumerable<Thing> ThingsAt(IntVec3 cell) => things.Where(thing => thing.Position == cell);
    }

    public static class GenGrid
    {
        public static bool InBounds(this IntVec3 c, Map map) => c.x >= 0 && c.z >= 0 && c.x < map.Size.x && c.z < map.Size.z;

        public static bool CanBeSeenOverFast(this IntVec3 c, Map map) =>
            c.InBounds(map) && !map.ThingsAt(c).Any(thing => thing.def.fillPercent >= 1f);
    }

    public struct ShootLine
    {
        public IntVec3 Source, Dest;
    }

    public static class GenSight
    {
        // Cells from start to end inclusive on a Bresenham line.
        private static IEnumerable<IntVec3> PointsOnLine(IntVec3 start, IntVec3 end)
        {
            int dx = Math.Abs(end.x - start.x), dz = -Math.Abs(end.z - start.z);
            int sx = start.x < end.x ? 1 : -1, sz = start.z < end.z ? 1 : -1, error = dx + dz;
            int x = start.x, z = start.z;
            while (true)
            {
                yield return new IntVec3(x, 0, z);
                if (x == end.x && z == end.z)
                {
                    yield break;
                }
                int e2 = 2 * error;
                if (e2 >= dz)
                {
                    error += dz;
                    x += sx;
                }
                if (e2 <= dx)
                {
                    error += dx;
                    z += sz;
                }
            }
        }

        // The last cell before the first one that fails the validator; Invalid when the start fails.
        public static IntVec3 LastPointOnLineOfSight(IntVec3 start, IntVec3 end, Func<IntVec3, bool> validator)
        {
            IntVec3 last = IntVec3.Invalid;
            foreach (IntVec3 cell in PointsOnLine(start, end))
            {
                if (!validator(cell))
                {
                    break;
                }
                last = cell;
            }
            return last;
        }

        // True when every cell strictly between start and end can be seen over.
        public static bool LineOfSight(IntVec3 start, IntVec3 end, Map map) =>
            PointsOnLine(start, end).All(cell => cell == start || cell == end || cell.CanBeSeenOverFast(map));
    }

    public struct LocalTargetInfo
    {
        private Thing thing;
        private IntVec3 cell;
        private bool isCell;

        public static LocalTargetInfo Invalid => default;
        public Thing Thing => thing;
        public bool HasThing => thing != null;
        public bool IsValid => thing != null || isCell;
        public IntVec3 Cell => thing?.Position ?? (isCell ? cell : IntVec3.Invalid);
        public Vector3 CenterVector3 => thing?.DrawPos ?? cell.ToVector3Shifted();
        public string Label => thing?.Label ?? cell.ToString();

        public static implicit operator LocalTargetInfo(Thing thing) => new LocalTargetInfo { thing = thing };
        public static implicit operator LocalTargetInfo(IntVec3 cell) => new LocalTargetInfo { cell = cell, isCell = cell.IsValid };
    }

    public struct TargetInfo
    {
        private Thing thing;
        private IntVec3 cell;
        private Map map;

        public TargetInfo(IntVec3 cell, Map map)
        {
            thing = null;
            this.cell = cell;
            this.map = map;
        }

        public static TargetInfo Invalid => new TargetInfo(IntVec3.Invalid, null);
        public IntVec3 Cell => thing?.Position ?? cell;
        public Map Map => thing?.Map ?? map;

        public static implicit operator TargetInfo(Thing thing) => new TargetInfo { thing = thing };
    }

    public class BodyPartRecord
    {
    }

    public struct DamageInfo
    {
        public enum SourceCategory
        {
            ThingOrUnknown,
        }

        public DamageDef Def;
        public float Amount;

        public DamageInfo(DamageDef def, float amount, float armorPenetration, float angle, Thing instigator,
            BodyPartRecord hitPart, ThingDef weapon, SourceCategory category, Thing intendedTarget)
        {
            Def = def;
            Amount = amount;
        }
    }

    public class DamageWorker
    {
        public class DamageResult
        {
            public int totalDamageDealt;
            public LogEntry log;

            public void AssociateWithLog(LogEntry entry) => log = entry;
        }
    }

    public class LogEntry
    {
    }

    public static class VerbUtility
    {
        public static IEnumerable<Thing> ThingsToHit(IntVec3 cell, Map map, Func<Thing, bool> filter) =>
            map.ThingsAt(cell).Where(thing => thing.def.useHitPoints && filter(thing)).ToList();
    }

    public enum VerbState
    {
        Idle,
        Bursting,
    }

    public abstract class Verb : IExposable
    {
        public VerbProperties verbProps;
        public Thing caster;
        public VerbState state;
        public LocalTargetInfo currentTarget;
        protected int burstShotsLeft, ticksToNextBurstShot, lastShotTick = -999999;

        public object DirectOwner { get; set; }
        public Thing Caster => caster;
        public Thing EquipmentSource => null;
        public string ReportLabel => verbProps.label;
        public int BurstShotCount => verbProps.burstShotCount;
        public int TicksBetweenBurstShots => verbProps.ticksBetweenBurstShots;
        protected virtual int ShotsPerBurst => BurstShotCount;
        public virtual float? AimAngleOverride => null;

        public float WarmupProgress => (caster as Pawn)?.stances.curStance is Stance_Warmup warmup && warmup.verb == this
            ? 1f - warmup.ticksLeft / (float)warmup.ticksTotal
            : 0f;

        protected abstract bool TryCastShot();

        public virtual void BurstingTick()
        {
        }

        public virtual void OrderForceTarget(LocalTargetInfo target)
        {
        }

        public virtual void DrawHighlight(LocalTargetInfo target)
        {
        }

        /// <summary>
        /// Dest is always the target's own cell; RimWorld also tries lean cells beside the shooter
        /// when the straight line is blocked.
        /// </summary>
        public bool TryFindShootLineFromTo(IntVec3 root, LocalTargetInfo target, out ShootLine resultingLine)
        {
            resultingLine = new ShootLine { Source = root, Dest = target.Cell };
            return !verbProps.requireLineOfSight || GenSight.LineOfSight(root, target.Cell, caster.Map);
        }

        public bool CanHitTarget(LocalTargetInfo target)
        {
            if (!caster.Spawned || !target.IsValid)
            {
                return false;
            }
            float distance = caster.Position.DistanceTo(target.Cell);
            return distance >= verbProps.minRange && distance <= verbProps.range && TryFindShootLineFromTo(caster.Position, target, out _);
        }

        // Starts the warmup stance; a verb already busy, or a target it can't hit, refuses.
        public virtual bool TryStartCastOn(LocalTargetInfo castTarg, LocalTargetInfo destTarg, bool surpriseAttack = false,
            bool canHitNonTargetPawns = true, bool preventFriendlyFire = false, bool nonInterruptingSelfCast = false)
        {
            if (state == VerbState.Bursting || !CanHitTarget(castTarg) || caster is not Pawn pawn)
            {
                return false;
            }
            currentTarget = castTarg;
            int ticks = (int)Math.Round(verbProps.warmupTime * 60f);
            pawn.stances.curStance = new Stance_Warmup { verb = this, ticksLeft = ticks, ticksTotal = Math.Max(ticks, 1) };
            return true;
        }

        public virtual void WarmupComplete()
        {
            burstShotsLeft = ShotsPerBurst;
            state = VerbState.Bursting;
            TryCastNextBurstShot();
        }

        // One shot; a failed shot ends the burst.
        protected void TryCastNextBurstShot()
        {
            burstShotsLeft = TryCastShot() ? burstShotsLeft - 1 : 0;
            if (burstShotsLeft > 0)
            {
                ticksToNextBurstShot = TicksBetweenBurstShots;
            }
            else
            {
                state = VerbState.Idle;
            }
        }

        public void VerbTick()
        {
            if (state != VerbState.Bursting)
            {
                return;
            }
            if (--ticksToNextBurstShot <= 0)
            {
                TryCastNextBurstShot();
            }
            BurstingTick();
        }

        /// <summary>
        /// Only the target's cell is saved, so a thing target loads back as a cell target;
        /// RimWorld's verb saves its target by reference.
        /// </summary>
        public virtual void ExposeData()
        {
            IntVec3 targetCell = currentTarget.Cell;
            Scribe_Values.Look(ref state, "state");
            Scribe_Values.Look(ref burstShotsLeft, "burstShotsLeft");
            Scribe_Values.Look(ref ticksToNextBurstShot, "ticksToNextBurstShot");
            Scribe_Values.Look(ref targetCell, "currentTarget", IntVec3.Invalid);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                currentTarget = targetCell;
            }
        }
    }

    public class Stance_Warmup
    {
        public Verb verb;
        public int ticksLeft, ticksTotal;
    }

    public class Pawn_StanceTracker
    {
        public Stance_Warmup curStance;

        // Busy while warming up and until the burst that follows has ended.
        public bool FullBodyBusy => curStance != null;

        public void StanceTrackerTick()
        {
            if (curStance == null)
            {
                return;
            }
            if (curStance.ticksLeft > 0 && --curStance.ticksLeft == 0)
            {
                curStance.verb.WarmupComplete();
            }
            else if (curStance.ticksLeft <= 0 && curStance.verb.state != VerbState.Bursting)
            {
                curStance = null;
            }
        }
    }

    public class Pawn_StoryTracker
    {
        public BodyTypeDef bodyType;
    }

    public class Pawn_PathFollower
    {
        public LocalTargetInfo Destination;
        public bool Moving => Destination.IsValid;

        public void StopDead() => Destination = LocalTargetInfo.Invalid;
    }

    public class Gene
    {
        public GeneDef def;
    }

    public class Pawn_GeneTracker
    {
        private readonly Pawn pawn;
        public readonly List<Gene> Xenogenes = new List<Gene>(), Endogenes = new List<Gene>();

        public Pawn_GeneTracker(Pawn pawn)
        {
            this.pawn = pawn;
        }

        /// <summary>
        /// Every gene in either list counts; RimWorld's HasActiveGene leaves out genes that another
        /// gene overrides.
        /// </summary>
        public bool HasActiveGene(GeneDef def) => Xenogenes.Concat(Endogenes).Any(gene => gene.def == def);

        public Gene AddGene(GeneDef def, bool xenogene)
        {
            var gene = new Gene { def = def };
            (xenogene ? Xenogenes : Endogenes).Add(gene);
            foreach (AbilityDef ability in def.abilities)
            {
                pawn.abilities.GainAbility(ability);
            }
            return gene;
        }
    }

    public class Pawn : Thing
    {
        public readonly Pawn_StoryTracker story = new Pawn_StoryTracker();
        public readonly Pawn_PathFollower pather = new Pawn_PathFollower();
        public readonly Pawn_StanceTracker stances = new Pawn_StanceTracker();
        public readonly Pawn_GeneTracker genes;
        public readonly Pawn_AbilityTracker abilities;
        public readonly Pawn_JobTracker jobs;

        public Pawn()
        {
            genes = new Pawn_GeneTracker(this);
            abilities = new Pawn_AbilityTracker(this);
            jobs = new Pawn_JobTracker(this);
        }

        /// <summary>
        /// Only stances, abilities and jobs tick; a RimWorld pawn also ticks needs, health,
        /// movement and more.
        /// </summary>
        public override void Tick()
        {
            stances.StanceTrackerTick();
            abilities.AbilitiesTick();
            jobs.JobTrackerTick();
        }
    }

    public struct PawnGenerationRequest
    {
        public Faction Faction;

        public PawnGenerationRequest(Faction faction)
        {
            Faction = faction;
        }
    }

    public static class PawnGenerator
    {
        /// <summary>
        /// Makes a bare human with no genes, abilities or backstory; RimWorld's generator also
        /// picks a xenotype and adds its genes.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Pawn GeneratePawn(PawnGenerationRequest request)
        {
            var pawn = (Pawn)ThingMaker.MakeThing(ThingDefOf.Human);
            pawn.Faction = request.Faction;
            pawn.story.bodyType = DefDatabase<BodyTypeDef>.AllDefs.FirstOrDefault();
            return pawn;
        }
    }

    public interface IExposable
    {
        void ExposeData();
    }

    public abstract class GameComponent : IExposable
    {
        public virtual void StartedNewGame()
        {
        }

        public virtual void LoadedGame()
        {
        }

        public virtual void GameComponentTick()
        {
        }

        public virtual void ExposeData()
        {
        }
    }

    public class TickManager
    {
        public int TicksGame;

        /// <summary>
        /// Every thing on every map ticks every tick; RimWorld ticks only things registered by
        /// their def's ticker type, some of them rarely.
        /// </summary>
        public void DoSingleTick()
        {
            TicksGame++;
            foreach (Map map in Find.Maps)
            {
                foreach (Thing thing in map.things.ToList())
                {
                    thing.Tick();
                }
            }
            foreach (GameComponent component in Current.Game.components)
            {
                component.GameComponentTick();
            }
        }
    }

    public class Game : IExposable
    {
        public readonly TickManager tickManager = new TickManager();
        public readonly LetterStack letterStack = new LetterStack();
        public readonly List<Map> Maps = new List<Map>();
        public List<GameComponent> components = new List<GameComponent>();

        public void ExposeData()
        {
            Scribe_Values.Look(ref tickManager.TicksGame, "ticksGame");
            for (int i = 0; i < components.Count; i++)
            {
                GameComponent component = components[i];
                Scribe_Deep.Look(ref component, component.GetType().Name, this);
                components[i] = component;
            }
        }
    }

    public static class Current
    {
        public static Game Game;
    }

    public static class Find
    {
        public static TickManager TickManager => Current.Game.tickManager;
        public static LetterStack LetterStack => Current.Game.letterStack;
        public static List<Map> Maps => Current.Game.Maps;
        /// <summary>
        /// The first map in the list; RimWorld returns the map being viewed.
        /// </summary>
        public static Map CurrentMap => Maps.FirstOrDefault();
    }

    public enum LoadSaveMode
    {
        Inactive,
        Saving,
        LoadingVars,
    }

    public enum LookMode
    {
        Value,
    }

    // Saving writes one XML element per label under the current node; loading reads them back.
    public static class Scribe
    {
        public static LoadSaveMode mode;
        internal static XmlElement node;

        public static void Save(string path, IExposable root)
        {
            var doc = new XmlDocument();
            node = (XmlElement)doc.AppendChild(doc.CreateElement("savegame"));
            Run(LoadSaveMode.Saving, root);
            doc.Save(path);
        }

        public static void Load(string path, IExposable root)
        {
            var doc = new XmlDocument();
            doc.Load(path);
            node = doc.DocumentElement;
            Run(LoadSaveMode.LoadingVars, root);
        }

        private static void Run(LoadSaveMode runMode, IExposable root)
        {
            mode = runMode;
            try
            {
                root.ExposeData();
            }
            finally
            {
                mode = LoadSaveMode.Inactive;
            }
        }

        internal static XmlElement Write(string label, string text = null)
        {
            XmlElement element = node.OwnerDocument.CreateElement(label);
            element.InnerText = text ?? "";
            return (XmlElement)node.AppendChild(element);
        }

        internal static void Within(XmlElement element, Action action)
        {
            XmlElement parent = node;
            node = element;
            try
            {
                action();
            }
            finally
            {
                node = parent;
            }
        }
    }

    public static class Scribe_Values
    {
        /// <summary>
        /// A value equal to its default is still written; RimWorld's Look skips writing it unless
        /// forceSave is set.
        /// </summary>
        public static void Look<T>(ref T value, string label, T defaultValue = default)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                Scribe.Write(label, ParseHelper.ToText(value));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlElement element = Scribe.node[label];
                value = element == null ? defaultValue : (T)ParseHelper.FromString(element.InnerText, typeof(T));
            }
        }
    }

    public static class Scribe_Collections
    {
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode)
        {
            if (Scribe.mode == LoadSaveMode.Saving && list != null)
            {
                List<T> saved = list;
                Scribe.Within(Scribe.Write(label), () => saved.ForEach(item => Scribe.Write("li", ParseHelper.ToText(item))));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                list = Scribe.node[label]?.ChildNodes.Cast<XmlNode>()
                    .Select(li => (T)ParseHelper.FromString(li.InnerText, typeof(T))).ToList();
            }
        }
    }

    public static class Scribe_Deep
    {
        // The element's Class attribute names the type to create on load, with ctorArgs.
        public static void Look<T>(ref T target, string label, params object[] ctorArgs) where T : IExposable
        {
            if (Scribe.mode == LoadSaveMode.Saving && target != null)
            {
                XmlElement element = Scribe.Write(label);
                element.SetAttribute("Class", target.GetType().FullName);
                T saved = target;
                Scribe.Within(element, saved.ExposeData);
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars && Scribe.node[label] is XmlElement element)
            {
                T loaded = (T)Activator.CreateInstance(Host.FindType(element.GetAttribute("Class")), ctorArgs);
                Scribe.Within(element, loaded.ExposeData);
                target = loaded;
            }
        }
    }
}

namespace Verse.Sound
{
    public enum MaintenanceType
    {
        PerTick,
    }

    public struct SoundInfo
    {
        public TargetInfo Maker;
        public MaintenanceType Maintenance;

        public static SoundInfo InMap(TargetInfo maker, MaintenanceType maintenance) =>
            new SoundInfo { Maker = maker, Maintenance = maintenance };
    }

    public class Sustainer
    {
        public SoundDef def;
        public int lastMaintainTick = -1;

        /// <summary>
        /// Only records the tick: no sound plays, and a sustainer that is no longer maintained
        /// stays in the map's list, whereas RimWorld ends a per-tick sustainer that misses its
        /// maintain.
        /// </summary>
        public void Maintain() => lastMaintainTick = Find.TickManager.TicksGame;
    }

    public static class SoundStarter
    {
        public static Sustainer TrySpawnSustainer(this SoundDef def, SoundInfo info)
        {
            var sustainer = new Sustainer { def = def };
            info.Maker.Map.sustainers.Add(sustainer);
            return sustainer;
        }
    }
}
