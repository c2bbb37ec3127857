/*
 * Two Harmony postfixes on Building_OutfitStand. The inspect-string patch adds a line with the
 * stand's name, when it has a custom or pawn-based name, and an Owner line on player-owned stands.
 * The float-menu patch adds a "return to stand" option right after the first vanilla option, and
 * choosing it orders the selected pawn onto the mod's forced return-to-stand job.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using OutfitStandsPlusForked.DefOfs;
using OutfitStandsPlusForked.ThingComps;
using OutfitStandsPlusForked.Utility;
using RimWorld;
using Verse;
using Verse.AI;

namespace OutfitStandsPlusForked.HarmonyPatches
{
    [HarmonyPatch(typeof(Building_OutfitStand), "GetInspectString")]
    public class OutfitStandGetInspectStringPatch
    {
        private static string Postfix(string result, Building_OutfitStand __instance)
        {
            StringBuilder stringBuilder = new StringBuilder();
            // An empty vanilla result is skipped, so the output doesn't start with a blank line.
            if (result.Length > 0)
            {
                stringBuilder.AppendLine(result);
            }

            if (__instance.Faction == Faction.OfPlayer)
            {
                CompAssignableToPawn_OutfitStandsPlusForkedBase compAssignableToPawn = __instance.GetComp<CompAssignableToPawn_OutfitStandsPlusForkedBase>();
                // Shows the first assigned pawn's label, or the translated "Nobody" when the comp
                // is missing or empty.
                Pawn pawn = (compAssignableToPawn != null && compAssignableToPawn.AssignedPawns.Any()) ? compAssignableToPawn.AssignedPawns.First() : null;
                string ownerLabel = pawn?.Label ?? "Nobody".Translate().ToString();
                OutfitStandsPlusForkedStandComp standComp = __instance.GetComp<OutfitStandsPlusForkedStandComp>();
                if (standComp != null && (standComp.HasCustomName || standComp.HasAssignedPawnName))
                {
                    stringBuilder.AppendLine("OutfitStandsPlusForked_StandName".Translate() + ": " + standComp.DisplayName);
                }
                stringBuilder.AppendLine("Owner".Translate() + ": " + ownerLabel);
            }

            // Removes the newline left by the last AppendLine, since the inspect pane adds its own
            // spacing.
            return stringBuilder.ToString().TrimEndNewlines();
        }
    }

    [HarmonyPatch(typeof(Building_OutfitStand), "GetFloatMenuOptions")]
    public class OutfitStandFloatMenuOptionsPatch
    {
        private static IEnumerable<FloatMenuOption> Postfix(IEnumerable<FloatMenuOption> values, Building_OutfitStand __instance, Pawn selPawn)
        {
            // Counts passed-through options so the extra entry is inserted once, after the first;
            // if vanilla yields no options, none is added.
            int optionIndex = 0;
            foreach (FloatMenuOption option in values)
            {
                yield return option;

                if (optionIndex == 0)
                {
                    OutfitStandsPlusForkedStandComp standComp = __instance.GetComp<OutfitStandsPlusForkedStandComp>();
                    string labelText = (standComp != null && (standComp.HasCustomName || standComp.HasAssignedPawnName))
                        ? "OutfitStandsPlusForked_ReturnToNamedStandLabel".Translate(standComp.DisplayName).CapitalizeFirst()
                        : "OutfitStandsPlusForked_ReturnToStandLabel".Translate().CapitalizeFirst();
                    // DecoratePrioritizedTask marks the option as a prioritized order for selPawn
                    // on this stand.
                    yield return FloatMenuUtility.DecoratePrioritizedTask(new FloatMenuOption(label: labelText, action: delegate
                    {
                        Job job = JobMaker.MakeJob(OutfitStandsPlusForkedJobDefOf.OutfitStandsPlus_JobReturnToStand, __instance);
                        // A player-forced ordered job replaces the pawn's current work instead of
                        // waiting in a queue.
                        job.playerForced = true;
                        selPawn.jobs.TryTakeOrderedJob(job, JobTag.NoTag);
                    }), selPawn, __instance);
                }

                optionIndex++;
            }
        }
    }
}
