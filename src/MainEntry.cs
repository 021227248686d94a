/*
 * Applies every Harmony patch class in this assembly once, when the game runs startup static
 * constructors.
 */
using System.Reflection;
using HarmonyLib;
using Verse;

namespace LaserEyeGeneLib
{
    [StaticConstructorOnStartup]
    public static class MainEntry
    {
        static MainEntry()
        {
            Harmony harmony = new Harmony("com.local.rimworld.lasereyegene");
            harmony.PatchAll(Assembly.GetExecutingAssembly());
        }
    }
}
