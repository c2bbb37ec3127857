/*
 * Gives colonists gizmos for swapping apparel with their outfit stands, and keeps a job def that
 * is saved with the pawn. When several player-controlled colonists are selected, one group command
 * is yielded for all of them. Otherwise the pawn gets one command for each colonist stand on the
 * current map whose assignable comp lists it. The job def falls back to the vanilla UseOutfitStand
 * job when none has been set.
 */
using System.Collections.Generic;
using System.Linq;
using OutfitStandsPlusForked.Commands;
using RimWorld;
using Verse;

namespace OutfitStandsPlusForked.ThingComps
{
    public class CompProperties_OutfitStandsPlusForkedUseCommandsComp : CompProperties
    {
        public CompProperties_OutfitStandsPlusForkedUseCommandsComp()
        {
            compClass = typeof(OutfitStandsPlusForkedUseCommandsComp);
        }

        /// <summary>
        /// Lets a caller attach a different comp class under the same properties.
        /// </summary>
        public CompProperties_OutfitStandsPlusForkedUseCommandsComp(System.Type compClass)
        {
            this.compClass = compClass;
        }
    }

    public class OutfitStandsPlusForkedUseCommandsComp : ThingComp
    {
        /// <summary>
        /// Null means no override; the property getter then returns JobDefOf.UseOutfitStand.
        /// </summary>
        private JobDef _currentOutfitStandJobDef = null;

        public JobDef CurrentOutfitStandJobDef
        {
            get => _currentOutfitStandJobDef ?? JobDefOf.UseOutfitStand;
            set => _currentOutfitStandJobDef = value;
        }


        public override void PostExposeData()
        {
            base.PostExposeData();
            // Saved by def reference, so a stored override survives loading, and a null field
            // still falls back to the default.
            Scribe_Defs.Look(ref _currentOutfitStandJobDef, "_currentOutfitStandJobDef");
        }

        public override IEnumerable<Gizmo> CompGetGizmosExtra()
        {
            Pawn pawn = parent as Pawn;
            if (pawn == null)
            {
                yield break;
            }

            if (Find.CurrentMap?.listerBuildings == null)
            {
                yield break;
            }

            // Only player-controlled colonists count, so selected animals or prisoners don't turn
            // a single selection into a group.
            List<Pawn> selectedPawns = Find.Selector.SelectedObjects
                .OfType<Pawn>()
                .Where(selectedPawn => selectedPawn.IsColonistPlayerControlled)
                .ToList();

            if (selectedPawns.Count > 1)
            {
                // Every selected pawn's comp runs this code, and only the first in the list yields
                // the group command, so exactly one appears.
                if (selectedPawns.FirstOrDefault() == pawn)
                {
                    yield return new OutfitStandsPlusForkedUseGroupCommand(selectedPawns);
                }
            }
            else
            {
                // Only the current map's colonist stands are scanned, so a pawn on another map
                // gets no command here.
                IEnumerable<Building_OutfitStand> stands = Find.CurrentMap.listerBuildings.AllBuildingsColonistOfClass<Building_OutfitStand>();
                foreach (Building_OutfitStand stand in stands)
                {
                    CompAssignableToPawn_OutfitStandsPlusForkedBase comp = stand.GetComp<CompAssignableToPawn_OutfitStandsPlusForkedBase>();
                    if (comp != null && comp.AssignedPawns.Contains(pawn))
                    {
                        yield return new OutfitStandsPlusForkedUseCommand(stand, pawn);
                    }
                }
            }
        }

        public void SetCurrentOutfitStandJobDef(JobDef jobDef)
        {
            CurrentOutfitStandJobDef = jobDef;
        }
    }
}
