/*
 * Decides whether a player-controlled colonist should go to its assigned outfit stand, and issues
 * the job. TryStartAssignedStandJob checks the pawn's state and job queue, finds a stand whose
 * assignment comp lists the pawn, syncs that stand's apparel policy filter, and confirms a
 * reservable path to its interaction cell. It prefers taking gear from the stand and falls back to
 * returning worn apparel or the primary weapon; if neither applies, no job is made.
 */
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;
using OutfitStandsPlusForked.DefOfs;
using OutfitStandsPlusForked.ThingComps;

namespace OutfitStandsPlusForked.Utility
{
    public static class OutfitStandAutoUseUtility
    {
        public static bool TryStartAssignedStandJob(Pawn pawn)
        {
            // Returns early while any gear job is running or queued, so repeated calls don't add a
            // second stand trip on top of a swap in progress.
            if (!CanAutoUseStand(pawn) || HasBlockingGearJob(pawn))
            {
                return false;
            }

            Building_OutfitStand stand = FindAssignedStand(pawn);
            if (stand == null)
            {
                return false;
            }

            stand.GetComp<OutfitStandsPlusForkedStandComp>()?.SyncApparelPolicyFilter();

            if (!pawn.CanReserveAndReach(stand, PathEndMode.InteractionCell, Danger.Deadly))
            {
                return false;
            }

            // Taking gear wins over returning it: a stand holding a wanted shirt gets
            // UseOutfitStand even if the pawn also wears a hat the stand would accept.
            JobDef jobDef = StandHasUsefulGear(stand, pawn)
                ? JobDefOf.UseOutfitStand
                : PawnHasGearToReturn(stand, pawn)
                    ? OutfitStandsPlusForkedJobDefOf.OutfitStandsPlus_JobReturnToStand
                    : null;

            if (jobDef == null)
            {
                return false;
            }

            Job job = JobMaker.MakeJob(jobDef, stand);
            // Given as an ordered job, the same path a player's direct order takes.
            pawn.jobs.TryTakeOrderedJob(job, JobTag.Misc);
            return true;
        }

        public static Building_OutfitStand FindAssignedStand(Pawn pawn)
        {
            // If the pawn is listed on several stands, the first one the building lister yields is
            // used; with no map or lister the result is null.
            return pawn?.Map?.listerBuildings?
                .AllBuildingsColonistOfClass<Building_OutfitStand>()
                .FirstOrDefault(stand =>
                {
                    CompAssignableToPawn_OutfitStandsPlusForkedBase assignable =
                        stand.GetComp<CompAssignableToPawn_OutfitStandsPlusForkedBase>();
                    return assignable != null && assignable.AssignedPawns.Contains(pawn);
                });
        }

        private static bool CanAutoUseStand(Pawn pawn)
        {
            return pawn != null &&
                   pawn.Spawned &&
                   !pawn.Dead &&
                   !pawn.Downed &&
                   pawn.IsColonistPlayerControlled &&
                   pawn.jobs != null &&
                   pawn.apparel != null &&
                   pawn.equipment != null &&
                   pawn.outfits?.CurrentApparelPolicy?.filter != null;
        }

        private static bool HasBlockingGearJob(Pawn pawn)
        {
            // A pawn without a job tracker counts as blocked, so the caller stops instead of
            // building a job it cannot assign.
            if (pawn?.jobs == null)
            {
                return true;
            }

            return IsBlockingGearJob(pawn.jobs.curJob) ||
                   pawn.jobs.jobQueue.Any(queuedJob => IsBlockingGearJob(queuedJob.job));
        }

        private static bool IsBlockingGearJob(Job job)
        {
            if (job?.def == null)
            {
                return false;
            }

            return job.def == JobDefOf.UseOutfitStand ||
                   job.def == OutfitStandsPlusForkedJobDefOf.OutfitStandsPlus_JobReturnToStand ||
                   job.def == JobDefOf.Wear ||
                   job.def.defName == "RemoveApparel" ||
                   job.def.defName == "GearUpAndGo";
        }

        private static bool StandHasUsefulGear(Building_OutfitStand stand, Pawn pawn)
        {
            if (stand?.HeldItems == null)
            {
                return false;
            }

            bool hasUsefulApparel = stand.HeldItems.OfType<Apparel>().Any(apparel =>
                IsUsefulApparel(stand, pawn, apparel));

            bool hasUsefulWeapon = IsUsefulWeapon(stand.HeldWeapon, pawn);

            return hasUsefulApparel || hasUsefulWeapon;
        }

        private static bool PawnHasGearToReturn(Building_OutfitStand stand, Pawn pawn)
        {
            if (stand?.StoreSettings == null || pawn?.apparel == null || pawn.equipment == null)
            {
                return false;
            }

            bool hasApparelToReturn = pawn.apparel.WornApparel.Any(apparel =>
                apparel != null &&
                !apparel.Destroyed &&
                !pawn.apparel.IsLocked(apparel) &&
                stand.StoreSettings.AllowedToAccept(apparel));

            return hasApparelToReturn || PawnWeaponCanReturnToStand(stand, pawn);
        }

        private static bool IsUsefulApparel(Building_OutfitStand stand, Pawn pawn, Apparel apparel)
        {
            // Rejects items the pawn's policy forbids, items whose def the pawn already wears and
            // items it has no body part to wear; a worn item of the same def counts as a duplicate
            // whatever its quality.
            if (apparel == null ||
                apparel.Destroyed ||
                apparel.def?.apparel == null ||
                pawn.outfits?.CurrentApparelPolicy?.filter == null ||
                !pawn.outfits.CurrentApparelPolicy.filter.Allows(apparel) ||
                pawn.apparel.WornApparel.Any(worn => worn.def == apparel.def) ||
                !ApparelUtility.HasPartsToWear(pawn, apparel.def))
            {
                return false;
            }

            // Each worn piece that clashes with the candidate must be unlocked and accepted by the
            // stand so it has somewhere to go; for example, a locked parka that clashes with a
            // duster makes the duster not useful.
            foreach (Apparel worn in pawn.apparel.WornApparel)
            {
                if (ApparelUtility.CanWearTogether(apparel.def, worn.def, pawn.RaceProps.body))
                {
                    continue;
                }

                if (pawn.apparel.IsLocked(worn) || !stand.StoreSettings.AllowedToAccept(worn))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool IsUsefulWeapon(ThingWithComps weapon, Pawn pawn)
        {
            // A weapon of the same def as the current primary is not worth a swap; the reason
            // string from CanEquip is discarded.
            return weapon != null &&
                   pawn?.equipment != null &&
                   pawn.equipment.Primary?.def != weapon.def &&
                   EquipmentUtility.CanEquip(weapon, pawn, out _);
        }

        private static bool PawnWeaponCanReturnToStand(Building_OutfitStand stand, Pawn pawn)
        {
            ThingWithComps primary = pawn.equipment.Primary;
            // A weapon can be returned only to an empty weapon slot, and a quest lodger may return
            // one only when the quest allows unequipping it.
            return primary != null &&
                   stand.HeldWeapon == null &&
                   stand.StoreSettings.AllowedToAccept(primary) &&
                   (!pawn.IsQuestLodger() || EquipmentUtility.QuestLodgerCanUnequip(primary, pawn));
        }
    }
}
