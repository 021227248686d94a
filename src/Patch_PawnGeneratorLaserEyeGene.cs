/*
 * Postfix on pawn generation that gives freshly generated pawns of low-tech factions the laser-eye
 * gene half of the time.
 */
using HarmonyLib;
using RimWorld;
using Verse;

namespace LaserEyeGeneLib
{
    [HarmonyPatch(typeof(PawnGenerator), nameof(PawnGenerator.GeneratePawn), new System.Type[] { typeof(PawnGenerationRequest) })]
    public static class Patch_PawnGeneratorLaserEyeGene
    {
        private const float TribalGeneChance = 0.5f;

        public static void Postfix(Pawn __result)
        {
            if (__result == null || __result.genes == null || __result.Faction == null || __result.Faction.def == null)
            {
                return;
            }

            // Comparing enum values keeps only factions at Neolithic tech level or below, and
            // pawns with no faction or gene tracker were already skipped.
            if (__result.Faction.def.techLevel > TechLevel.Neolithic)
            {
                return;
            }

            // Pawns already carrying the active gene are left alone, so no duplicate is added.
            if (__result.genes.HasActiveGene(DefOfRefs.LaserEyeGene_LaserEye))
            {
                return;
            }

            if (!Rand.Chance(TribalGeneChance))
            {
                return;
            }

            // The gene is added as a xenogene.
            __result.genes.AddGene(DefOfRefs.LaserEyeGene_LaserEye, true);
        }
    }
}
