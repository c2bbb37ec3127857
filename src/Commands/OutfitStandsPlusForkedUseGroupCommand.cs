/*
 * A single button sends each selected pawn to the outfit stand assigned to it. Clicking looks up
 * each pawn's stand on the current map and skips pawns that are downed, unassigned, or unable to
 * reserve and reach their stand. The rest get a forced job, and a message reports when none or
 * only some started. The right-click menu writes swap or return mode into each selected pawn's
 * use-commands comp, which then decides the job each pawn gets.
 */
using System.Collections.Generic;
using System.Linq;
using OutfitStandsPlusForked.DefOfs;
using OutfitStandsPlusForked.ThingComps;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace OutfitStandsPlusForked.Commands;

public class OutfitStandsPlusForkedUseGroupCommand : Command
{
    /// <summary>
    /// Holds the non-null, deduplicated pawns captured when the command is built; later changes to
    /// the selection don't alter it.
    /// </summary>
    private readonly List<Pawn> pawns;

    public OutfitStandsPlusForkedUseGroupCommand(IEnumerable<Pawn> selectedPawns)
    {
        pawns = selectedPawns.Where(pawn => pawn is not null).Distinct().ToList();
        icon = ContentFinder<Texture2D>.Get("UI/Commands/SwapOutfits");
        defaultLabel = "OutfitStandsPlusForked_GroupUseAssignedStands_Label".Translate();
        defaultDesc = "OutfitStandsPlusForked_GroupUseAssignedStands_Desc".Translate();
    }

    public override IEnumerable<FloatMenuOption> RightClickFloatMenuOptions
    {
        get
        {
            yield return new FloatMenuOption("SwapOutfitGizmo".Translate().CapitalizeFirst(), delegate
            {
                SetSelectedPawnMode(JobDefOf.UseOutfitStand);
            });
            yield return new FloatMenuOption("OutfitStandsPlusForked_ReturnToStandGizmoLabel".Translate().CapitalizeFirst(),
                delegate { SetSelectedPawnMode(OutfitStandsPlusForkedJobDefOf.OutfitStandsPlus_JobReturnToStand); });
        }
    }

    public override void ProcessInput(Event ev)
    {
        base.ProcessInput(ev);

        // These counts feed the messages. Zero started gives a rejection message. For example, 3
        // started and 1 skipped shows the skipped notice with 3 and 1.
        var started = 0;
        var skipped = 0;
        foreach (var pawn in pawns)
        {
            var stand = FindAssignedStand(pawn);
            if (stand is null || TryStartStandJob(pawn, stand) == false)
            {
                skipped++;
                continue;
            }

            started++;
        }

        if (started == 0)
        {
            Messages.Message("OutfitStandsPlusForked_GroupUseAssignedStands_None".Translate(), MessageTypeDefOf.RejectInput,
                historical: false);
            return;
        }

        if (skipped > 0)
        {
            Messages.Message(
                "OutfitStandsPlusForked_GroupUseAssignedStands_Skipped".Translate(started, skipped),
                MessageTypeDefOf.NeutralEvent, historical: false);
        }
    }

    /// <summary>
    /// Acts on the current selection, not the captured pawn list. Pawns without the comp are passed
    /// over.
    /// </summary>
    private static void SetSelectedPawnMode(JobDef jobDef)
    {
        foreach (var pawn in Find.Selector.SelectedObjects.OfType<Pawn>())
        {
            pawn.GetComp<OutfitStandsPlusForkedUseCommandsComp>()?.SetCurrentOutfitStandJobDef(jobDef);
        }
    }

    private static bool TryStartStandJob(Pawn pawn, Building_OutfitStand stand)
    {
        // Reachability targets the interaction cell and accepts paths up to deadly danger.
        if (pawn is null || stand is null || pawn.Downed ||
            pawn.CanReserveAndReach(stand, PathEndMode.InteractionCell, Danger.Deadly) == false)
        {
            return false;
        }

        stand.GetComp<OutfitStandsPlusForkedStandComp>()?.SyncApparelPolicyFilter();

        // A pawn lacking the comp, or with no mode set, defaults to the swap job.
        var mode = pawn.GetComp<OutfitStandsPlusForkedUseCommandsComp>()?.CurrentOutfitStandJobDef
                   ?? JobDefOf.UseOutfitStand;
        var job = JobMaker.MakeJob(mode, stand);
        job.playerForced = true;
        pawn.jobs.TryTakeOrderedJob(job, JobTag.NoTag);
        return true;
    }

    public static Building_OutfitStand FindAssignedStand(Pawn pawn)
    {
        // Only the map currently viewed is searched, so a pawn on another map gets null. The first
        // stand that lists the pawn wins.
        var map = Find.CurrentMap;
        if (pawn is null || map?.listerBuildings is null)
        {
            return null;
        }

        foreach (var stand in map.listerBuildings.AllBuildingsColonistOfClass<Building_OutfitStand>())
        {
            var assignable = stand.GetComp<CompAssignableToPawn_OutfitStandsPlusForkedBase>();
            if (assignable is not null && assignable.AssignedPawns.Contains(pawn))
            {
                return stand;
            }
        }

        return null;
    }
}
