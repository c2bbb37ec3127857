/*
 * A per-pawn button for one stand. Its label and description follow the pawn's chosen mode, swap
 * or return, and name the stand by its comp's display name or else its label. The right-click menu
 * writes the mode into the pawn's use-commands comp. Clicking gives the pawn a forced job of that
 * mode at the stand, or a rejection message if the pawn is downed.
 */
using OutfitStandsPlusForked.DefOfs;
using OutfitStandsPlusForked.ThingComps;
using RimWorld;
using System.Collections.Generic;
using UnityEngine;
using Verse;
using Verse.AI;

namespace OutfitStandsPlusForked.Commands;

public class OutfitStandsPlusForkedUseCommand : Command
{
    public Building_OutfitStand OutfitStand;

    public Pawn Pawn;

    public OutfitStandsPlusForkedUseCommand(Building_OutfitStand outfitStand, Pawn pawn)
    {
        OutfitStand = outfitStand;
        Pawn = pawn;
        icon = ContentFinder<Texture2D>.Get("UI/Commands/SwapOutfits");
        // Tints the icon with the stand's stuff colour.
        defaultIconColor = outfitStand.Stuff.stuffProps.color;
    }

    public override string Label
    {
        get
        {
            // Any mode other than the return job, including swap, gets the swap wording.
            var mode = Pawn.GetComp<OutfitStandsPlusForkedUseCommandsComp>().CurrentOutfitStandJobDef;
            if (mode == OutfitStandsPlusForkedJobDefOf.OutfitStandsPlus_JobReturnToStand)
            {
                return "OutfitStandsPlusForked_ReturnToNamedStandGizmoLabel".Translate(DisplayStandName).CapitalizeFirst();
            }

            return "OutfitStandsPlusForked_SwapNamedStandGizmoLabel".Translate(DisplayStandName).CapitalizeFirst();
        }
    }

    public override string Desc
    {
        get
        {
            var mode = Pawn.GetComp<OutfitStandsPlusForkedUseCommandsComp>().CurrentOutfitStandJobDef;
            if (mode == OutfitStandsPlusForkedJobDefOf.OutfitStandsPlus_JobReturnToStand)
            {
                return "OutfitStandsPlusForked_ReturnToNamedStandGizmoDescription".Translate(DisplayStandName);
            }

            return "OutfitStandsPlusForked_SwapNamedStandGizmoDescription".Translate(DisplayStandName);
        }
    }

    /// <summary>
    /// Falls back to the stand's own label when the stand comp is missing or has no display name.
    /// </summary>
    private string DisplayStandName =>
        OutfitStand.GetComp<OutfitStandsPlusForkedStandComp>()?.DisplayName ?? OutfitStand.LabelCap;

    public override IEnumerable<FloatMenuOption> RightClickFloatMenuOptions
    {
        get
        {
            yield return new FloatMenuOption("SwapOutfitGizmo".Translate().CapitalizeFirst(),
                delegate { Pawn.GetComp<OutfitStandsPlusForkedUseCommandsComp>().CurrentOutfitStandJobDef = JobDefOf.UseOutfitStand; });
            yield return new FloatMenuOption("OutfitStandsPlusForked_ReturnToStandGizmoLabel".Translate().CapitalizeFirst(),
                delegate
                {
                    Pawn.GetComp<OutfitStandsPlusForkedUseCommandsComp>().CurrentOutfitStandJobDef = OutfitStandsPlusForkedJobDefOf
                        .OutfitStandsPlus_JobReturnToStand;
                });
        }
    }

    public override void ProcessInput(Event ev)
    {
        base.ProcessInput(ev);
        // Downed pawns get a rejection message. A stand that can't be reserved or reached falls
        // through silently, and no job is made.
        if (Pawn.Downed)
        {
            Messages.Message("IsIncapped".Translate(Pawn.LabelShort, Pawn), MessageTypeDefOf.RejectInput, false);
        }
        else if (Pawn.CanReserveAndReach(OutfitStand, PathEndMode.InteractionCell, Danger.Deadly))
        {
            // Syncs the stand's apparel filter before the job starts, as the group command does.
            OutfitStand.GetComp<OutfitStandsPlusForkedStandComp>()?.SyncApparelPolicyFilter();
            // The job takes the pawn's current mode from its comp, the same value the label reads.
            var job = JobMaker.MakeJob(
                Pawn.GetComp<OutfitStandsPlusForkedUseCommandsComp>().CurrentOutfitStandJobDef,
                OutfitStand);
            job.playerForced = true;
            Pawn.jobs.TryTakeOrderedJob(job, JobTag.NoTag);
        }
    }
}
