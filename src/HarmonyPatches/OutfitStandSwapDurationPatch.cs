/*
 * Runs after a use-stand job starts. It syncs the stand's apparel policy filter, then rescales the
 * job driver's private duration through the stand's main comp equip speed factor. Stands without
 * that comp keep the game's duration.
 */
using System.Reflection;
using HarmonyLib;
using OutfitStandsPlusForked.ThingComps;
using RimWorld;
using Verse;

namespace OutfitStandsPlusForked.HarmonyPatches;

[HarmonyPatch(typeof(JobDriver_UseOutfitStand), "Notify_Starting")]
public class OutfitStandSwapDurationPatch
{
    private static void Postfix(JobDriver_UseOutfitStand __instance)
    {
        var stand = (Building_OutfitStand)__instance.job.targetA.Thing;
        stand.GetComp<OutfitStandsPlusForkedStandComp>()?.SyncApparelPolicyFilter();
        var mainComp = stand.GetComp<OutfitStandsPlusForkedMainComp>();
        if (mainComp is null)
        {
            return;
        }

        // The field is private, so it is read and written by reflection. If it is missing, the
        // filter sync has already happened and only the scaling is skipped, with a warning.
        var durationField = typeof(JobDriver_UseOutfitStand).GetField("duration",
            BindingFlags.Instance | BindingFlags.NonPublic);
        if (durationField is null)
        {
            Log.Warning(
                "[Outfit Stands Plus Forked] Could not find JobDriver_UseOutfitStand.duration; equip speed factor skipped.");
            return;
        }

        var baseDuration = (int)durationField.GetValue(__instance);
        var scaled = mainComp.ApplyEquipSpeedFactor(baseDuration);
        durationField.SetValue(__instance, scaled);
    }
}
