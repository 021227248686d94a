/*
 * Gives each pawn a fixed, bright beam colour derived from its ID number.
 */
using UnityEngine;
using Verse;

namespace LaserEyeGeneLib
{
    public static class LaserEyeColorUtility
    {
        private const int HueSalt = 178921;
        private const int SaturationSalt = 891733;
        private const int ValueSalt = 432781;

        public static Color GetLaserColor(Pawn pawn)
        {
            if (pawn == null)
            {
                return Color.red;
            }

            // Seeding each channel with the ID XOR a different constant keeps the three draws
            // independent. The same pawn therefore gets the same colour on every call.
            float hue = Rand.ValueSeeded(pawn.thingIDNumber ^ HueSalt);
            float saturation = Rand.RangeSeeded(0.75f, 1f, pawn.thingIDNumber ^ SaturationSalt);
            // Saturation is kept between 0.75 and 1, and value between 0.9 and 1, so hues vary but
            // colours stay vivid; alpha is then forced opaque.
            float value = Rand.RangeSeeded(0.9f, 1f, pawn.thingIDNumber ^ ValueSalt);
            Color color = Color.HSVToRGB(hue, saturation, value);
            color.a = 1f;
            return color;
        }
    }
}
