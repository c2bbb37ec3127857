/*
 * Assignment comps that allow one pawn per outfit stand, filtered by developmental stage: the base
 * and adult classes accept adults, and the kid class accepts children. Both property classes fix
 * the maximum at one. TryAssignPawn replaces the stand's current owner and removes the new pawn
 * from every other colonist stand on the current map. A pawn therefore owns at most one stand
 * there. Saved or spawned comps holding more than one pawn are cut back to their first pawn.
 */
using System.Collections.Generic;
using System.Linq;
using OutfitStandsPlusForked.Utility;
using RimWorld;
using Verse;

namespace OutfitStandsPlusForked.ThingComps
{
    public class CompProperties_AssignableToPawn_OutfitStandsPlusForkedAdult : CompProperties_AssignableToPawn
    {
        public CompProperties_AssignableToPawn_OutfitStandsPlusForkedAdult()
        {
            compClass = typeof(CompAssignableToPawn_OutfitStandsPlusForkedAdult);
            maxAssignedPawnsCount = 1;
        }

        public CompProperties_AssignableToPawn_OutfitStandsPlusForkedAdult(System.Type compClass)
        {
            this.compClass = compClass;
            maxAssignedPawnsCount = 1;
        }
    }

    public class CompAssignableToPawn_OutfitStandsPlusForkedAdult : CompAssignableToPawn_OutfitStandsPlusForkedBase
    {
    }

    public class CompAssignableToPawn_OutfitStandsPlusForkedBase : CompAssignableToPawn
    {
        private static bool loggedTrimmedAssignments;

        /// <summary>
        /// A new list is built on every access, and the candidate filter reads it once for each
        /// pawn.
        /// </summary>
        public virtual IEnumerable<DevelopmentalStage> AllowedPawnDevelopmentalStages => new List<DevelopmentalStage>
        {
            DevelopmentalStage.Adult
        };

        public override IEnumerable<Pawn> AssigningCandidates
        {
            get
            {
                IEnumerable<Pawn> candidates = base.AssigningCandidates;
                foreach (Pawn pawn in candidates)
                {
                    // A pawn whose stage is not listed is never offered, so a child won't appear
                    // for an adult stand.
                    if (AllowedPawnDevelopmentalStages.Contains(pawn.DevelopmentalStage))
                    {
                        yield return pawn;
                    }
                }
            }
        }

        public override void TryAssignPawn(Pawn pawn)
        {
            if (assignedPawns.Contains(pawn))
            {
                return;
            }

            // With no current map nothing is assigned, because other stands can't be cleared.
            if (Find.CurrentMap?.listerBuildings == null)
            {
                return;
            }

            // Iterates a copy because TryUnassignPawn removes entries from assignedPawns; sorting
            // is skipped since SortAssignedPawns runs after the add.
            foreach (Pawn existingPawn in assignedPawns.ToList())
            {
                TryUnassignPawn(existingPawn, sort: false);
            }

            // Covers this stand too, but its list is already empty; stands on other maps keep the
            // pawn.
            foreach (Building_OutfitStand stand in Find.CurrentMap.listerBuildings.AllBuildingsColonistOfClass<Building_OutfitStand>())
            {
                CompAssignableToPawn_OutfitStandsPlusForkedBase other = stand.GetComp<CompAssignableToPawn_OutfitStandsPlusForkedBase>();
                other?.TryUnassignPawn(pawn);
            }

            assignedPawns.Add(pawn);
            SortAssignedPawns();
        }

        public override void PostExposeData()
        {
            base.PostExposeData();
            TrimExtraAssignedPawns();
        }

        public override void PostSpawnSetup(bool respawningAfterLoad)
        {
            base.PostSpawnSetup(respawningAfterLoad);
            TrimExtraAssignedPawns();
        }

        /// <summary>
        /// Checks every colonist stand on the current map rather than only this comp, so the pawn
        /// counts as assigned if any stand lists it; without a map the answer is false.
        /// </summary>
        public override bool AssignedAnything(Pawn pawn)
        {
            if (Find.CurrentMap?.listerBuildings == null)
            {
                return false;
            }

            IEnumerable<Building_OutfitStand> stands = Find.CurrentMap.listerBuildings.AllBuildingsColonistOfClass<Building_OutfitStand>();
            foreach (Building_OutfitStand stand in stands)
            {
                CompAssignableToPawn_OutfitStandsPlusForkedBase other = stand.GetComp<CompAssignableToPawn_OutfitStandsPlusForkedBase>();
                if (other != null && other.AssignedPawns.Contains(pawn))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Keeps only the first assigned pawn, so [A, B, C] becomes [A]; the static flag limits the
        /// warning to the first trim.
        /// </summary>
        private void TrimExtraAssignedPawns()
        {
            if (assignedPawns == null || assignedPawns.Count <= 1)
            {
                return;
            }

            assignedPawns.RemoveRange(1, assignedPawns.Count - 1);
            SortAssignedPawns();

            if (!loggedTrimmedAssignments)
            {
                loggedTrimmedAssignments = true;
                Log.Warning("[Outfit Stands Plus Forked] Trimmed legacy armor stand assignments to enforce one pawn per stand.");
            }
        }
    }

    public class CompProperties_AssignableToPawn_OutfitStandsPlusForkedKid : CompProperties_AssignableToPawn
    {
        public CompProperties_AssignableToPawn_OutfitStandsPlusForkedKid()
        {
            compClass = typeof(CompAssignableToPawn_OutfitStandsPlusForkedKid);
            maxAssignedPawnsCount = 1;
        }

        public CompProperties_AssignableToPawn_OutfitStandsPlusForkedKid(System.Type compClass)
        {
            this.compClass = compClass;
            maxAssignedPawnsCount = 1;
        }
    }

    public class CompAssignableToPawn_OutfitStandsPlusForkedKid : CompAssignableToPawn_OutfitStandsPlusForkedBase
    {
        public override IEnumerable<DevelopmentalStage> AllowedPawnDevelopmentalStages => new List<DevelopmentalStage>
        {
            DevelopmentalStage.Child
        };
    }
}
