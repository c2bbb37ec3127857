/*
 * Swaps the game's outfit stand transfer for OutfitStandTransferUtility.UseStand, called with the
 * job's pawn and targeted stand.
 */
using HarmonyLib;
using OutfitStandsPlusForked.Utility;
using RimWorld;

namespace OutfitStandsPlusForked.HarmonyPatches;

[HarmonyPatch(typeof(JobDriver_UseOutfitStand), "DoTransfer")]
public class OutfitStandSwapOutfitPatch
{
    private static bool Prefix(JobDriver_UseOutfitStand __instance)
    {
        if (__instance?.job?.targetA.Thing is Building_OutfitStand stand)
        {
            OutfitStandTransferUtility.UseStand(__instance.pawn, stand);
        }

        // Returning false skips the original DoTransfer, even when no stand was targeted.
        return false;
    }
}
