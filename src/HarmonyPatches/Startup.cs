/*
 * Applies all Harmony patch classes in this assembly at startup, under one Harmony ID.
 */
using HarmonyLib;
using Verse;

namespace OutfitStandsPlusForked.HarmonyPatches;

[StaticConstructorOnStartup]
public static class Startup
{
    static Startup()
    {
        var harmony = new Harmony("welrinex.OutfitStandsPlusForked");
        harmony.PatchAll();
    }
}
