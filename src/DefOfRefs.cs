/*
 * Binds the gene and ability defs whose defNames match these field names, for the other files to
 * use.
 */
using RimWorld;
using Verse;

namespace LaserEyeGeneLib
{
    [DefOf]
    public static class DefOfRefs
    {
        public static GeneDef LaserEyeGene_LaserEye;
        public static AbilityDef LaserEyeGene_LaserEyeSweep;

        static DefOfRefs()
        {
            DefOfHelper.EnsureInitializedInCtor(typeof(DefOfRefs));
        }
    }
}
