/*
 * Sweeps a beam from the caster's two eyes across the target over one burst. WarmupComplete builds
 * a list of points across the target, and InterpolatedPosition slides between neighbouring points
 * as burstShotsLeft and ticksToNextPathStep count down. Each burst shot (TryCastShot) damages the
 * cell under the current point and, if configured, its cardinal neighbours. BurstingTick redraws
 * the two eye motes, flecks, end effecter and sound every tick. WarmupComplete must run before the
 * other burst methods, because InterpolatedPosition indexes path. DrawHighlight runs CalculatePath
 * into the temporary collections, without random offsets, to preview the affected cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.Sound;

namespace LaserEyeGeneLib;

public class Verb_LaserEyeSweep : Verb
{
	/// <summary>
	/// Sweep points, relative to where the target stood at warmup; CalculatePath fills it with
	/// ShotsPerBurst + 1 entries.
	/// </summary>
	private List<Vector3> path = new List<Vector3>();

	/// <summary>
	/// The tmp collections are scratch space for DrawHighlight, which runs while aiming; they are
	/// cleared on each use.
	/// </summary>
	private readonly List<Vector3> tmpPath = new List<Vector3>();

	private HashSet<IntVec3> pathCells = new HashSet<IntVec3>();

	private readonly HashSet<IntVec3> tmpPathCells = new HashSet<IntVec3>();

	private readonly HashSet<IntVec3> tmpHighlightCells = new HashSet<IntVec3>();

	private readonly HashSet<IntVec3> tmpSecondaryHighlightCells = new HashSet<IntVec3>();

	/// <summary>
	/// Cells already hit during this burst, so each neighbour cell takes splash damage at most once
	/// per burst.
	/// </summary>
	private readonly HashSet<IntVec3> hitCells = new HashSet<IntVec3>();

	/// <summary>
	/// Counts down from TicksBetweenBurstShots to 0 between shots and drives ShotProgress.
	/// </summary>
	private int ticksToNextPathStep;

	/// <summary>
	/// Target centre at warmup; later target movement is added as an offset so the sweep follows a
	/// moving target.
	/// </summary>
	private Vector3 initialTargetPosition;

	private const int NumSubdivisionsPerUnitLength = 1;

	private MoteDualAttached leftMote;

	private MoteDualAttached rightMote;

	private Effecter endEffecter;

	private Sustainer sustainer;

	/// <summary>
	/// Every hit's base damage is scaled by this factor in MakeDamageInfo.
	/// </summary>
	private const float DamageMultiplier = 10f;

	private static readonly FieldInfo MoteInstanceColorField =
		typeof(Mote).GetField("instanceColor", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

	private static readonly FieldInfo MoteDualAttachedInstanceColorField =
		typeof(MoteDualAttached).GetField("instanceColor", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

	protected override int ShotsPerBurst => BurstShotCount;

	/// <summary>
	/// 1 right after a shot and falling to 0 just before the next one.
	/// </summary>
	private float ShotProgress => (float)ticksToNextPathStep / TicksBetweenBurstShots;

	private Vector3 InterpolatedPosition
	{
		get
		{
			Vector3 targetMovement = currentTarget.CenterVector3 - initialTargetPosition;
			// Clamps the upper index so it stays inside the list. With 4 shots there are 5 points,
			// so at burstShotsLeft 4 both indices are 4.
			int upperIndex = Mathf.Min(burstShotsLeft + 1, path.Count - 1);
			// As progress falls from 1 to 0, the point moves from path[upperIndex] to
			// path[burstShotsLeft]. This is the sweep direction while burstShotsLeft counts down.
			return Vector3.Lerp(path[burstShotsLeft], path[upperIndex], ShotProgress) + targetMovement;
		}
	}

	public override float? AimAngleOverride
	{
		get
		{
			if (state != VerbState.Bursting)
			{
				return null;
			}
			// Turns the pawn toward the moving beam point, and only while bursting.
			return (InterpolatedPosition - CasterEyeDrawPos).AngleFlat();
		}
	}

	private Pawn LaserCasterPawn => caster as Pawn;

	private Vector3 CasterEyeDrawPos
	{
		get
		{
			// Falls back to the facing direction when there is no valid target, so the eye offset
			// still has a direction.
			Vector3 targetDirection = currentTarget.IsValid
				? currentTarget.CenterVector3 - caster.DrawPos
				: caster.Rotation.FacingCell.ToVector3();
			// Uses the smoothed draw position, for visuals and aim angle.
			return caster.DrawPos + LaserEyeAnchorUtility.GetEyeCenterOffset(LaserCasterPawn, caster.Rotation, targetDirection);
		}
	}

	private Vector3 CasterEyeCellCenter
	{
		get
		{
			Vector3 targetDirection = currentTarget.IsValid
				? currentTarget.CenterVector3 - caster.Position.ToVector3Shifted()
				: caster.Rotation.FacingCell.ToVector3();
			// Same offset anchored on the cell centre; path building, beam length and flecks use
			// this steady anchor.
			return caster.Position.ToVector3Shifted() + LaserEyeAnchorUtility.GetEyeCenterOffset(LaserCasterPawn, caster.Rotation, targetDirection);
		}
	}

	private Vector3 TargetDirectionFromDrawPos => currentTarget.IsValid
		? currentTarget.CenterVector3 - caster.DrawPos
		: caster.Rotation.FacingCell.ToVector3();

	private Vector3 TargetDirectionFromCellCenter => currentTarget.IsValid
		? currentTarget.CenterVector3 - caster.Position.ToVector3Shifted()
		: caster.Rotation.FacingCell.ToVector3();

	private Vector3 LeftEyeDrawOffset
	{
		get
		{
			LaserEyeAnchorUtility.GetEyeOffsets(LaserCasterPawn, caster.Rotation, TargetDirectionFromDrawPos, out var leftEyeDrawOffset, out _);
			return leftEyeDrawOffset;
		}
	}

	private Vector3 RightEyeDrawOffset
	{
		get
		{
			LaserEyeAnchorUtility.GetEyeOffsets(LaserCasterPawn, caster.Rotation, TargetDirectionFromDrawPos, out _, out var rightEyeDrawOffset);
			return rightEyeDrawOffset;
		}
	}

	private Vector3 LeftEyeCellCenter
	{
		get
		{
			LaserEyeAnchorUtility.GetEyeOffsets(LaserCasterPawn, caster.Rotation, TargetDirectionFromCellCenter, out var leftEyeCellOffset, out _);
			return caster.Position.ToVector3Shifted() + leftEyeCellOffset;
		}
	}

	private Vector3 RightEyeCellCenter
	{
		get
		{
			LaserEyeAnchorUtility.GetEyeOffsets(LaserCasterPawn, caster.Rotation, TargetDirectionFromCellCenter, out _, out var rightEyeCellOffset);
			return caster.Position.ToVector3Shifted() + rightEyeCellOffset;
		}
	}

	public override void OrderForceTarget(LocalTargetInfo target)
	{
		// Routes forced targeting through the owning ability's casting job; nothing happens when
		// the owner is not an Ability.
		if (DirectOwner is Ability ability)
		{
			ability.QueueCastingJob(target, LocalTargetInfo.Invalid);
		}
	}

	public override void DrawHighlight(LocalTargetInfo target)
	{
		base.DrawHighlight(target);
		CalculatePath(target.CenterVector3, tmpPath, tmpPathCells, addRandomOffset: false);
		foreach (var pathCell in tmpPathCells)
		{
			// Computed for every preview cell, but always from the caster to the same target.
			bool hasShootLine = TryFindShootLineFromTo(caster.Position, target, out ShootLine resultingLine);
			if ((verbProps.stopBurstWithoutLos && !hasShootLine) || !TryGetHitCell(resultingLine.Source, pathCell, out var hitCell))
			{
				continue;
			}
			// Primary highlight: the cell the beam would actually reach, which is the blocked
			// point when line of sight stops early.
			tmpHighlightCells.Add(hitCell);
			if (!verbProps.beamHitsNeighborCells)
			{
				continue;
			}
			foreach (IntVec3 beamHitNeighbourCell in GetBeamHitNeighbourCells(resultingLine.Source, hitCell))
			{
				if (!tmpHighlightCells.Contains(beamHitNeighbourCell))
				{
					tmpSecondaryHighlightCells.Add(beamHitNeighbourCell);
				}
			}
		}
		// A neighbour added earlier may later become a primary cell, so primary cells are removed
		// from the secondary set here.
		tmpSecondaryHighlightCells.RemoveWhere(cell => tmpHighlightCells.Contains(cell));
		if (tmpHighlightCells.Any())
		{
			GenDraw.DrawFieldEdges(tmpHighlightCells.ToList(),
				verbProps.highlightColor ?? Color.white);
		}
		if (tmpSecondaryHighlightCells.Any())
		{
			GenDraw.DrawFieldEdges(tmpSecondaryHighlightCells.ToList(),
				verbProps.secondaryHighlightColor ?? Color.white);
		}
		tmpHighlightCells.Clear();
		tmpSecondaryHighlightCells.Clear();
	}

	public override bool TryStartCastOn(LocalTargetInfo castTarg, LocalTargetInfo destTarg, bool surpriseAttack = false,
		bool canHitNonTargetPawns = true, bool preventFriendlyFire = false, bool nonInterruptingSelfCast = false)
	{
		// With beamTargetsGround the beam aims at the cell, not the thing. The target centre then
		// stays fixed, and the offset in InterpolatedPosition stays zero.
		return base.TryStartCastOn(verbProps.beamTargetsGround ? castTarg.Cell : castTarg, destTarg, surpriseAttack,
			canHitNonTargetPawns, preventFriendlyFire, nonInterruptingSelfCast);
	}

	protected override bool TryCastShot()
	{
		if (currentTarget.HasThing && currentTarget.Thing.Map != caster.Map)
		{
			return false;
		}
		var hasShootLine = TryFindShootLineFromTo(caster.Position, currentTarget, out var resultingLine);
		if (verbProps.stopBurstWithoutLos && !hasShootLine)
		{
			return false;
		}
		lastShotTick = Find.TickManager.TicksGame;
		
		// Resetting before reading InterpolatedPosition puts the hit at the start of the new
		// segment (progress 1).
		ticksToNextPathStep = TicksBetweenBurstShots;
		
		var beamCell = InterpolatedPosition.Yto0().ToIntVec3();
		if (!TryGetHitCell(resultingLine.Source, beamCell, out var hitCell))
		{
			// Returning true even when nothing can be hit reports this step as a successful shot,
			// so the sweep keeps moving.
			return true;
		}
		HitCell(hitCell, resultingLine.Source);
		if (verbProps.beamHitsNeighborCells)
		{
			// The centre cell is marked so neighbour loops skip it. The centre cell itself is
			// struck on every shot that reaches it.
			hitCells.Add(hitCell);
			foreach (var neighbourCell in GetBeamHitNeighbourCells(resultingLine.Source, hitCell))
			{
				if (!hitCells.Contains(neighbourCell))
				{
					// Neighbours that lie on the sweep get full damage, others half. For example,
					// 10 base damage becomes 5.
					var damageFactor = pathCells.Contains(neighbourCell) ? 1f : 0.5f;
					HitCell(neighbourCell, resultingLine.Source, damageFactor);
					hitCells.Add(neighbourCell);
				}
			}
		}
		return true;
	}

	public override void BurstingTick()
	{
		// Advance animation
		ticksToNextPathStep--;

		var beamEnd = InterpolatedPosition;
		var beamEndCell = beamEnd.ToIntVec3();
		Vector3 casterEyeCellCenter = CasterEyeCellCenter;
		var beamVector = beamEnd - casterEyeCellCenter;
		
		// Beam length fitting for corners
		float beamLength = beamVector.MagnitudeHorizontal();
		Vector3 direction = beamVector.Yto0().normalized;
		// Shortens the beam at the last visible cell. For a beam 8 long whose end is 3 cells past
		// the last visible cell, beamLength becomes 5 and the end is recomputed along the same direction.
		var lastVisibleCell = GenSight.LastPointOnLineOfSight(caster.Position, beamEndCell,
			cell => cell.CanBeSeenOverFast(caster.Map));
		if (lastVisibleCell.IsValid)
		{
			beamLength -= (beamEndCell - lastVisibleCell).LengthHorizontal;
			beamEnd = casterEyeCellCenter + direction * beamLength;
			beamEndCell = beamEnd.ToIntVec3();
		}

		Vector3 leftStartOffset = LeftEyeDrawOffset + direction * verbProps.beamStartOffset;
		Vector3 rightStartOffset = RightEyeDrawOffset + direction * verbProps.beamStartOffset;
		// Offset of the exact end point from its cell centre, so the motes and effecter sit on the
		// point rather than the cell centre.
		Vector3 endOffset = beamEnd - beamEndCell.ToVector3Shifted();
		MaintainEyeMote(leftMote, beamEndCell, leftStartOffset, endOffset);
		MaintainEyeMote(rightMote, beamEndCell, rightStartOffset, endOffset);
		
		if (verbProps.beamGroundFleckDef != null && Rand.Chance(verbProps.beamFleckChancePerTick))
		{
			FleckMaker.Static(beamEnd, caster.Map, verbProps.beamGroundFleckDef);
		}
		if (endEffecter == null && verbProps.beamEndEffecterDef != null)
		{
			endEffecter = verbProps.beamEndEffecterDef.Spawn(beamEndCell, caster.Map, endOffset);
		}
		if (endEffecter != null)
		{
			endEffecter.offset = endOffset;
			endEffecter.EffectTick(new TargetInfo(beamEndCell, caster.Map), TargetInfo.Invalid);
			// Counts the effecter down by hand because it is ticked here rather than by the map.
			endEffecter.ticksLeft--;
		}
		ThrowLineFlecks(beamLength, direction);
		ThrowEyeLineFlecks(LeftEyeCellCenter, beamLength, direction);
		ThrowEyeLineFlecks(RightEyeCellCenter, beamLength, direction);
		sustainer?.Maintain();
	}

	public override void WarmupComplete()
	{
		// Setting burstShotsLeft to ShotsPerBurst makes InterpolatedPosition start at the last
		// path point.
		burstShotsLeft = ShotsPerBurst;
		state = VerbState.Bursting;
		initialTargetPosition = currentTarget.CenterVector3;
		// The path is built once per burst, with random offsets; later ticks only interpolate
		// along it.
		CalculatePath(currentTarget.CenterVector3, path, pathCells);
		hitCells.Clear();
		if (verbProps.beamMoteDef != null)
		{
			leftMote = MakeEyeMote();
			rightMote = MakeEyeMote();
		}
		// Start the first shot immediately
		TryCastNextBurstShot();
		// Reset again after the first shot so the first segment lasts a full interval.
		ticksToNextPathStep = TicksBetweenBurstShots;
		endEffecter?.Cleanup();
		if (verbProps.soundCastBeam != null)
		{
			sustainer = verbProps.soundCastBeam.TrySpawnSustainer(SoundInfo.InMap(caster, MaintenanceType.PerTick));
		}
	}

	public override void ExposeData()
	{
		base.ExposeData();
		// Saving the path, tick counter and initial position lets a sweep that was under way
		// resume along the same points after loading; the path cells are rebuilt from the path.
		Scribe_Collections.Look(ref path, "path", LookMode.Value);
		Scribe_Values.Look(ref ticksToNextPathStep, "ticksToNextPathStep");
		Scribe_Values.Look(ref initialTargetPosition, "initialTargetPosition");
		if (Scribe.mode == LoadSaveMode.LoadingVars)
		{
			path ??= new List<Vector3>();
			pathCells = new HashSet<IntVec3>(path.Select(point => point.ToIntVec3()));
		}
	}

	private void CalculatePath(Vector3 target, List<Vector3> pathList, HashSet<IntVec3> pathCellSet, bool addRandomOffset = true)
	{
		pathList.Clear();
		var aim = (target - CasterEyeCellCenter).Yto0();
		var distance = aim.magnitude;
		var direction = aim.normalized;
		// Perpendicular to the aim direction; the sweep steps sideways along it.
		var sideways = direction.RotatedBy(-90f);
		// Narrows the sweep for close targets. With beamFullWidthRange 10 and a distance of 5, the
		// width factor is 0.5; at 10 or more it is 1.
		var widthFactor = verbProps.beamFullWidthRange > 0 ? Mathf.Min(distance / verbProps.beamFullWidthRange, 1f) : 1f;
		// Sideways step per shot. With beamWidth 3, factor 1 and 4 shots, each step is 1 cell.
		var step = (verbProps.beamWidth + 1f) * widthFactor / ShotsPerBurst;
		// Start position
		var point = target.Yto0() - sideways * verbProps.beamWidth / 2f * widthFactor;
		pathList.Add(point);
		for (var i = 0; i < ShotsPerBurst; i++)
		{
			// Random shift along the aim axis, from minus half a cell up to beamMaxDeviation minus
			// half a cell.
			var randomOffset = direction * (Rand.Value * verbProps.beamMaxDeviation) - direction / 2f;
			// Curvature term that bows each point along the aim axis by beamCurvature, shifted
			// back by half of beamMaxDeviation.
			var curvature = Mathf.Sin((i / (float)ShotsPerBurst + 0.5f) * Mathf.PI * Mathf.Rad2Deg) * verbProps.beamCurvature * -direction - direction * verbProps.beamMaxDeviation / 2f;
			pathList.Add(addRandomOffset ? point + (randomOffset + curvature) * widthFactor : point + curvature * widthFactor);
			point += sideways * step;
		}
		// Points falling in the same cell collapse in the set, so the cell count can be lower than
		// the point count. MakeDamageInfo divides by this count.
		pathCellSet.Clear();
		foreach (var pathPoint in pathList)
		{
			pathCellSet.Add(pathPoint.ToIntVec3());
		}
	}

	private bool TryGetHitCell(IntVec3 source, IntVec3 targetCell, out IntVec3 hitCell)
	{
		// The last cell on the line that is in bounds and can be seen over; blocked lines end
		// there.
		var lastVisibleCell = GenSight.LastPointOnLineOfSight(source, targetCell, cell => cell.InBounds(caster.Map) && cell.CanBeSeenOverFast(caster.Map));
		if (verbProps.beamCantHitWithinMinRange && lastVisibleCell.DistanceTo(source) < verbProps.minRange)
		{
			hitCell = default;
			return false;
		}
		// The result is true only when such a point exists. On false the target cell is still
		// written, and callers ignore it.
		hitCell = lastVisibleCell.IsValid ? lastVisibleCell : targetCell;
		return lastVisibleCell.IsValid;
	}

	private IEnumerable<IntVec3> GetBeamHitNeighbourCells(IntVec3 source, IntVec3 pos)
	{
		if (!verbProps.beamHitsNeighborCells)
		{
			yield break;
		}
		for (var i = 0; i < GenAdj.CardinalDirections.Length; i++)
		{
			var cell = pos + GenAdj.CardinalDirections[i];
			if (cell.InBounds(Caster.Map) && (!verbProps.beamHitsNeighborCellsRequiresLOS || GenSight.LineOfSight(source, cell, caster.Map)))
			{
				yield return cell;
			}
		}
	}

	private void HitCell(IntVec3 cell, IntVec3 sourceCell, float damageFactor = 1f)
	{
		if (!cell.InBounds(caster.Map))
		{
			return;
		}
		// Picks one random hittable thing in the cell. When there is none the fallback is null,
		// and ApplyDamage returns without damage.
		ApplyDamage(VerbUtility.ThingsToHit(cell, caster.Map, CanHit).RandomElementWithFallback(), sourceCell, damageFactor);
		if (verbProps.beamSetsGroundOnFire && Rand.Chance(verbProps.beamChanceToStartFire))
		{
			FireUtility.TryStartFireIn(cell, caster.Map, 1f, caster);
		}
	}

	private bool CanHit(Thing thing)
	{
		if (!thing.Spawned)
		{
			return false;
		}
		// Things under cover in their cell cannot be picked.
		return !CoverUtility.ThingCovered(thing, caster.Map);
	}

	private void ApplyDamage(Thing thing, IntVec3 sourceCell, float damageFactor = 1f)
	{
		// Impact cell for ignition: the current beam point, pulled back to the last visible cell
		// when the line is blocked.
		var impactCell = InterpolatedPosition.Yto0().ToIntVec3();
		var lastVisibleCell = GenSight.LastPointOnLineOfSight(sourceCell, impactCell,
			cell => cell.InBounds(caster.Map) && cell.CanBeSeenOverFast(caster.Map));
		if (lastVisibleCell.IsValid)
		{
			impactCell = lastVisibleCell;
		}
		if (thing == null || verbProps.beamDamageDef == null)
		{
			return;
		}
		// The damage angle is taken from the caster to the target cell, so it stays the same
		// across the whole sweep.
		var angleFlat = (currentTarget.Cell - caster.Position).AngleFlat;
		var dinfo = MakeDamageInfo(damageFactor, angleFlat);
		var impactLog = MakeImpactLog(thing);
		if (impactLog != null)
		{
			thing.TakeDamage(dinfo).AssociateWithLog(impactLog);
		}
		else
		{
			thing.TakeDamage(dinfo);
		}
		TryIgniteThingOrCell(thing, impactCell);
	}

	private DamageInfo MakeDamageInfo(float damageFactor, float angleFlat)
	{
		float baseDamage;
		if (verbProps.beamTotalDamage > 0f)
		{
			// Spreads the total over the distinct path cells. With a total of 40, 5 cells and
			// factor 0.5, the hit is 4, which becomes 40 after the multiplier.
			baseDamage = verbProps.beamTotalDamage / pathCells.Count * damageFactor;
		}
		else
		{
			baseDamage = verbProps.beamDamageDef.defaultDamage * damageFactor;
		}
		baseDamage *= DamageMultiplier;
		var weaponDef = EquipmentSource?.def;
		return new DamageInfo(verbProps.beamDamageDef, baseDamage, verbProps.beamDamageDef.defaultArmorPenetration,
			angleFlat, caster, null, weaponDef, DamageInfo.SourceCategory.ThingOrUnknown, currentTarget.Thing);
	}

	private BattleLogEntry_RangedImpact MakeImpactLog(Thing thing)
	{
		var weaponDef = EquipmentSource?.def;
		// Without an equipment source, no log entry is made and the damage is applied unlogged.
		if (weaponDef == null)
		{
			return null;
		}
		return new BattleLogEntry_RangedImpact(caster, thing, currentTarget.Thing, weaponDef, null, null);
	}

	private void TryIgniteThingOrCell(Thing thing, IntVec3 impactCell)
	{
		if (thing.CanEverAttachFire())
		{
			// A flammability curve, when set, replaces the flat attach chance with one read from
			// the thing's Flammability stat.
			var chance = (verbProps.flammabilityAttachFireChanceCurve == null)
				? verbProps.beamChanceToAttachFire
				: verbProps.flammabilityAttachFireChanceCurve.Evaluate(thing.GetStatValue(StatDefOf.Flammability));
			if (Rand.Chance(chance))
			{
				thing.TryAttachFire(verbProps.beamFireSizeRange.RandomInRange, caster);
			}
		}
		else if (Rand.Chance(verbProps.beamChanceToStartFire))
		{
			FireUtility.TryStartFireIn(impactCell, caster.Map, verbProps.beamFireSizeRange.RandomInRange, caster,
				verbProps.flammabilityAttachFireChanceCurve);
		}
	}

	private void ThrowLineFlecks(float distance, Vector3 direction)
	{
		if (verbProps.beamLineFleckDef == null)
		{
			return;
		}
		// One candidate fleck per unit of beam length. A length of 6.5 gives indices 0 to 6.
		var slotCount = NumSubdivisionsPerUnitLength * distance;
		for (var i = 0; i < slotCount; i++)
		{
			// i / slotCount samples the chance curve from the eye end toward the far end.
			if (Rand.Chance(verbProps.beamLineFleckChanceCurve.Evaluate(i / slotCount)))
			{
				// Places the fleck somewhere within its unit-long slot, between i − 0.5 and i +
				// 0.5 units along the beam.
				var loc = i * direction - direction * Rand.Value + direction / 2f;
				FleckMaker.Static(CasterEyeCellCenter + loc, caster.Map, verbProps.beamLineFleckDef);
			}
		}
	}

	private MoteDualAttached MakeEyeMote()
	{
		var moteDualAttached = MoteMaker.MakeInteractionOverlay(verbProps.beamMoteDef, caster,
			new TargetInfo(path[0].ToIntVec3(), caster.Map));
		TrySetMoteColor(moteDualAttached, LaserEyeColorUtility.GetLaserColor(LaserCasterPawn));
		return moteDualAttached;
	}

	private void MaintainEyeMote(MoteDualAttached eyeMote, IntVec3 targetCell, Vector3 startOffset, Vector3 endOffset)
	{
		if (eyeMote == null)
		{
			return;
		}
		// The colour is applied again each tick, so a change in the pawn's laser colour shows up
		// during the burst.
		TrySetMoteColor(eyeMote, LaserEyeColorUtility.GetLaserColor(LaserCasterPawn));
		eyeMote.UpdateTargets(new TargetInfo(caster.Position, caster.Map), new TargetInfo(targetCell, caster.Map), startOffset, endOffset);
		eyeMote.Maintain();
	}

	private void ThrowEyeLineFlecks(Vector3 eyeCenter, float distance, Vector3 direction)
	{
		if (verbProps.beamLineFleckDef == null)
		{
			return;
		}
		var slotCount = NumSubdivisionsPerUnitLength * distance;
		for (var i = 0; i < slotCount; i++)
		{
			// Half the chance of the centre-line flecks, since two eyes throw them.
			if (!Rand.Chance(verbProps.beamLineFleckChanceCurve.Evaluate(i / slotCount) * 0.5f))
			{
				continue;
			}
			var loc = i * direction - direction * Rand.Value + direction / 2f;
			var dataStatic = FleckMaker.GetDataStatic(eyeCenter + loc, caster.Map, verbProps.beamLineFleckDef);
			dataStatic.instanceColor = LaserEyeColorUtility.GetLaserColor(LaserCasterPawn);
			caster.Map.flecks.CreateFleck(dataStatic);
		}
	}

	private static void TrySetMoteColor(MoteDualAttached eyeMote, Color color)
	{
		if (eyeMote == null)
		{
			return;
		}
		// The fields are found by reflection; when one is not found it is null and that write is
		// skipped.
		if (MoteDualAttachedInstanceColorField != null)
		{
			MoteDualAttachedInstanceColorField.SetValue(eyeMote, color);
		}
		if (MoteInstanceColorField != null)
		{
			MoteInstanceColorField.SetValue(eyeMote, color);
		}
	}
}
