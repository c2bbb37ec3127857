/*
 * When a drafted pawn is undrafted, starts the pawn's assigned stand job through
 * OutfitStandAutoUseUtility. The prefix records the draft state before the setter runs, so the
 * postfix sees the transition.
 */
using System.Reflection;
using HarmonyLib;
using OutfitStandsPlusForked.Utility;
using RimWorld;
using Verse;

namespace OutfitStandsPlusForked.HarmonyPatches;

[HarmonyPatch(typeof(Pawn_DraftController), nameof(Pawn_DraftController.Drafted), MethodType.Setter)]
public class PawnUndraftedPatch
{
    private static readonly FieldInfo PawnField =
        typeof(Pawn_DraftController).GetField("pawn", BindingFlags.NonPublic | BindingFlags.Instance);

    private static void Prefix(Pawn_DraftController __instance, ref bool __state)
    {
        __state = __instance?.Drafted == true;
    }

    private static void Postfix(Pawn_DraftController __instance, bool value, bool __state)
    {
        // Only a change from true to false continues. Drafting, or setting false on an already
        // undrafted pawn, returns.
        if (__state == false || value == true)
        {
            return;
        }

        var pawn = PawnField?.GetValue(__instance) as Pawn;
        OutfitStandAutoUseUtility.TryStartAssignedStandJob(pawn);
    }
}
