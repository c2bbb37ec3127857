/*
 * Lets a stand's main comp refuse hauled items. The prefix syncs the apparel filter and reports
 * HaulDestinationEnabled as false when AllowAddingItems is false; otherwise the game's getter
 * runs.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using OutfitStandsPlusForked.ThingComps;
using RimWorld;

namespace OutfitStandsPlusForked.HarmonyPatches;

[HarmonyPatch(typeof(Building_OutfitStand))]
public class OutfitStandAllowAddingPatch
{
    /// <summary>
    /// The getter is an explicit interface implementation, so it is found through the interface map
    /// by its qualified name. First throws if it is absent.
    /// </summary>
    public static MethodBase TargetMethod()
    {
        return (from m in typeof(Building_OutfitStand)
                .GetInterfaceMap(typeof(IHaulDestination)).TargetMethods
            where m.Name == "RimWorld.IHaulDestination.get_HaulDestinationEnabled"
            select m).First();
    }

    private static bool Prefix(ref bool __result, Building_OutfitStand __instance)
    {
        __instance.GetComp<OutfitStandsPlusForkedStandComp>()?.SyncApparelPolicyFilter();
        var mainComp = __instance.GetComp<OutfitStandsPlusForkedMainComp>();
        if (mainComp is not null && mainComp.AllowAddingItems == false)
        {
            __result = false;
            return false;
        }

        return true;
    }
}
