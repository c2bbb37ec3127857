/*
 * When a pawn's apparel policy is set to a different, non-null policy, starts the pawn's assigned
 * stand job through OutfitStandAutoUseUtility. The prefix keeps the old policy in Harmony's state
 * so the postfix can compare.
 */
using System.Reflection;
using HarmonyLib;
using OutfitStandsPlusForked.Utility;
using RimWorld;
using Verse;

namespace OutfitStandsPlusForked.HarmonyPatches;

[HarmonyPatch(typeof(Pawn_OutfitTracker), nameof(Pawn_OutfitTracker.CurrentApparelPolicy), MethodType.Setter)]
public class PawnOutfitPolicyChangedPatch
{
    private static readonly FieldInfo PawnField =
        typeof(Pawn_OutfitTracker).GetField("pawn", BindingFlags.NonPublic | BindingFlags.Instance);

    private static void Prefix(Pawn_OutfitTracker __instance, ref ApparelPolicy __state)
    {
        __state = __instance?.CurrentApparelPolicy;
    }

    private static void Postfix(Pawn_OutfitTracker __instance, ApparelPolicy value, ApparelPolicy __state)
    {
        // Reassigning the same policy, or clearing it, does nothing.
        if (__state == value || value is null)
        {
            return;
        }

        var pawn = PawnField?.GetValue(__instance) as Pawn;
        OutfitStandAutoUseUtility.TryStartAssignedStandJob(pawn);
    }
}
