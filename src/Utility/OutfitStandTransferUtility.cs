/*
 * Moves apparel and a weapon between a pawn and an outfit stand, in either direction. UseStand
 * dresses the pawn from the stand, and ReturnToStand strips the pawn into the stand and hands back
 * stand pieces that can't stay. Both first build a plan of two sets, pawn-to-stand and
 * stand-to-pawn, against a simulated copy of the worn list. TransferApparel then carries out that
 * plan and restores an item when a side refuses it. Weapons follow through SwapWeapons or
 * ReturnWeaponToStand, and each entry point ends by switching the job def on the pawn's
 * use-commands comp, so the two calls alternate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using OutfitStandsPlusForked.DefOfs;
using OutfitStandsPlusForked.ThingComps;

namespace OutfitStandsPlusForked.Utility
{
    public static class OutfitStandTransferUtility
    {
        public static void UseStand(Pawn pawn, Building_OutfitStand stand)
        {
            if (!ValidatePawnAndStand(pawn, stand))
            {
                return;
            }

            // Runs before any StoreSettings check below reads the stand's settings; the ?. skips
            // stands without this comp.
            stand.GetComp<OutfitStandsPlusForkedStandComp>()?.SyncApparelPolicyFilter();

            // Queued work from another gear system is only logged; the transfer still goes ahead.
            if (OutfitStandCompatibilityUtility.HasExternalGearFlowQueued(pawn))
            {
                OutfitStandCompatibilityUtility.LogExternalGearFlowOnce(pawn, stand);
            }

            // These are snapshots, so the live collections are never edited while being iterated;
            // plannedPawnApparel models the pawn's outfit as the plan grows.
            List<Apparel> itemsToTransfer = stand.HeldItems.OfType<Apparel>().ToList();
            HashSet<Apparel> pawnToStand = new HashSet<Apparel>();
            HashSet<Apparel> standToPawn = new HashSet<Apparel>();
            List<Apparel> plannedPawnApparel = pawn.apparel.WornApparel.ToList();

            foreach (var apparel in itemsToTransfer)
            {
                // The test uses the stand pieces already planned onto the pawn in this loop, while
                // worn clashes are handled below; e.g. once a stand hat is planned onto the pawn, a
                // second stand hat that can't be worn with it is skipped here.
                if (!CanPawnWearApparel(pawn, apparel, plannedPawnApparel.Where(ap => standToPawn.Contains(ap))))
                {
                    LogSkip(pawn, stand, apparel, "stand apparel is not wearable with locked/current apparel");
                    continue;
                }

                // Planned worn pieces, other than this item and those already headed to the stand,
                // that can't share the body with this item.
                List<Apparel> conflictingApparel = plannedPawnApparel
                    .Where(worn => !ReferenceEquals(worn, apparel) && !pawnToStand.Contains(worn))
                    .Where(worn => !ApparelUtility.CanWearTogether(apparel.def, worn.def, pawn.RaceProps.body))
                    .ToList();

                // A single locked or stand-rejected conflict cancels this item, because that
                // conflict could not be taken off or stored.
                if (conflictingApparel.Any(conflict => pawn.apparel.IsLocked(conflict)))
                {
                    LogSkip(pawn, stand, apparel, "conflicts with locked apparel");
                    continue;
                }

                if (conflictingApparel.Any(conflict => !stand.StoreSettings.AllowedToAccept(conflict)))
                {
                    LogSkip(pawn, stand, apparel, "conflicting pawn apparel is not accepted by stand");
                    continue;
                }

                // Commits the plan: conflicts leave the simulated outfit and this piece joins it,
                // so later iterations are tested against the updated list.
                foreach (var conflict in conflictingApparel)
                {
                    pawnToStand.Add(conflict);
                    plannedPawnApparel.Remove(conflict);
                }

                standToPawn.Add(apparel);
                plannedPawnApparel.Add(apparel);
            }

            // Apparel moves before weapons; the job def is then switched to the return job, so the
            // pawn's next use reverses this one.
            TransferApparel(pawn, stand, pawnToStand, standToPawn);
            SwapWeapons(pawn, stand);
            pawn.GetComp<OutfitStandsPlusForkedUseCommandsComp>().CurrentOutfitStandJobDef =
                OutfitStandsPlusForkedJobDefOf.OutfitStandsPlus_JobReturnToStand;
        }

        /// <summary>
        /// Undresses the pawn into the stand. In the first pass, every unlocked worn piece the
        /// stand accepts is planned onto the stand and added to itemsToTransfer, which from then on
        /// models the stand's future contents.
        /// </summary>
        public static void ReturnToStand(Pawn pawn, Building_OutfitStand stand)
        {
            if (!ValidatePawnAndStand(pawn, stand))
            {
                return;
            }

            stand.GetComp<OutfitStandsPlusForkedStandComp>()?.SyncApparelPolicyFilter();

            if (OutfitStandCompatibilityUtility.HasExternalGearFlowQueued(pawn))
            {
                OutfitStandCompatibilityUtility.LogExternalGearFlowOnce(pawn, stand);
            }

            HashSet<Apparel> pawnToStand = new HashSet<Apparel>();
            HashSet<Apparel> standToPawn = new HashSet<Apparel>();
            List<Apparel> itemsToTransfer = stand.HeldItems.OfType<Apparel>().ToList();
            List<Apparel> plannedPawnApparel = pawn.apparel.WornApparel.ToList();

            foreach (var apparel in pawn.apparel.WornApparel.ToList())
            {
                if (pawn.apparel.IsLocked(apparel))
                {
                    LogSkip(pawn, stand, apparel, "pawn apparel is locked");
                    continue;
                }

                if (!stand.StoreSettings.AllowedToAccept(apparel))
                {
                    continue;
                }

                pawnToStand.Add(apparel);
                plannedPawnApparel.Remove(apparel);
                itemsToTransfer.Add(apparel);
            }

            // In the second pass, a stand piece stays only if the stand accepts it and it can be
            // worn with every other item in the modelled contents; otherwise it goes to the pawn,
            // if the pawn can wear it with what remains. Example: the stand holds hat A and the
            // pawn takes off hat B, which can't be worn with A; A then fails this test, is planned
            // onto the pawn and leaves the model.
            foreach (var apparel in stand.HeldItems.OfType<Apparel>().ToList())
            {
                bool canStayOnStand = stand.StoreSettings.AllowedToAccept(apparel) &&
                                      itemsToTransfer.Where(other => !ReferenceEquals(other, apparel))
                                          .All(other => ApparelUtility.CanWearTogether(apparel.def, other.def, pawn.RaceProps.body));
                if (canStayOnStand)
                {
                    continue;
                }

                if (!CanPawnWearApparel(pawn, apparel, plannedPawnApparel))
                {
                    LogSkip(pawn, stand, apparel, "stand apparel cannot be returned to pawn");
                    continue;
                }

                standToPawn.Add(apparel);
                itemsToTransfer.Remove(apparel);
                plannedPawnApparel.Add(apparel);
            }

            TransferApparel(pawn, stand, pawnToStand, standToPawn);
            // Hands the weapon over only when the stand holds none, then sets the job def back to
            // the plain use job.
            ReturnWeaponToStand(pawn, stand);
            pawn.GetComp<OutfitStandsPlusForkedUseCommandsComp>().CurrentOutfitStandJobDef = JobDefOf.UseOutfitStand;
        }

        /// <summary>
        /// True only when the pawn trackers and stand collections the transfer methods dereference
        /// are all present; a destroyed stand also fails.
        /// </summary>
        private static bool ValidatePawnAndStand(Pawn pawn, Building_OutfitStand stand)
        {
            return pawn?.apparel != null &&
                   pawn.equipment != null &&
                   stand != null &&
                   !stand.Destroyed &&
                   stand.HeldItems != null &&
                   stand.StoreSettings != null;
        }

        /// <summary>
        /// Returns false for null, destroyed or non-apparel items and for bodies missing the parts
        /// to wear them. Otherwise each other piece must be the same object or wearable alongside
        /// this one, and an empty otherApparel passes.
        /// </summary>
        private static bool CanPawnWearApparel(Pawn pawn, Apparel apparel, IEnumerable<Apparel> otherApparel)
        {
            if (pawn == null || apparel == null || apparel.Destroyed || apparel.def?.apparel == null)
            {
                return false;
            }

            if (!ApparelUtility.HasPartsToWear(pawn, apparel.def))
            {
                return false;
            }

            return otherApparel.All(other => ReferenceEquals(other, apparel) ||
                                             ApparelUtility.CanWearTogether(apparel.def, other.def,
                                                 pawn.RaceProps.body));
        }

        /// <summary>
        /// Runs the plan in four steps: take planned items off the stand, take planned items off
        /// the pawn, dress the pawn, then store the pawn's items. Both sides are emptied first, so
        /// the worn list no longer holds outgoing pieces when Wear runs with dropReplacedApparel
        /// false. Plan entries no longer worn or held at call time are dropped.
        /// </summary>
        private static void TransferApparel(Pawn pawn, Building_OutfitStand stand, IEnumerable<Apparel> pawnToStand,
            IEnumerable<Apparel> standToPawn)
        {
            List<Apparel> apparelFromPawn = pawnToStand
                .Where(apparel => pawn.apparel.Wearing(apparel))
                .ToList();
            List<Apparel> apparelFromStand = standToPawn
                .Where(apparel => stand.HeldItems.Contains(apparel))
                .ToList();

            foreach (var apparel in apparelFromStand)
            {
                if (!stand.RemoveApparel(apparel))
                {
                    LogSkip(pawn, stand, apparel, "stand refused to remove apparel");
                }
            }

            foreach (var apparel in apparelFromPawn)
            {
                if (pawn.apparel.Wearing(apparel))
                {
                    pawn.apparel.Remove(apparel);
                }
            }

            foreach (var apparel in apparelFromStand)
            {
                // The check is repeated against the actual worn list, and a piece that fails goes
                // back onto the stand.
                if (CanPawnWearApparel(pawn, apparel, pawn.apparel.WornApparel))
                {
                    pawn.apparel.Wear(apparel, dropReplacedApparel: false, locked: false);
                }
                else
                {
                    LogSkip(pawn, stand, apparel, "wear validation failed after removal; returning to stand");
                    stand.AddApparel(apparel);
                }
            }

            foreach (var apparel in apparelFromPawn)
            {
                // A piece the stand rejects is worn again when it still fits the pawn's current
                // outfit, and dropped by the pawn otherwise.
                if (!stand.StoreSettings.AllowedToAccept(apparel) || !stand.AddApparel(apparel))
                {
                    LogSkip(pawn, stand, apparel, "stand rejected pawn apparel; returning to pawn");
                    if (CanPawnWearApparel(pawn, apparel, pawn.apparel.WornApparel))
                    {
                        pawn.apparel.Wear(apparel, dropReplacedApparel: false, locked: false);
                    }
                    else
                    {
                        GenDrop.TryDropSpawn(apparel, pawn.PositionHeld, pawn.Map, ThingPlaceMode.Near, out _);
                    }
                }
            }
        }

        /// <summary>
        /// Swaps the pawn's primary weapon with the stand's weapon. The checks on wielding and on
        /// the stand accepting the pawn's weapon run before anything moves. If the stand then
        /// refuses the pawn's weapon, both items go back to where they started. With no stand
        /// weapon, this falls back to returning the pawn's weapon.
        /// </summary>
        private static void SwapWeapons(Pawn pawn, Building_OutfitStand stand)
        {
            ThingWithComps itemFromStand = stand.HeldWeapon;
            ThingWithComps itemFromPawn = pawn.equipment.Primary;

            if (itemFromStand == null)
            {
                ReturnWeaponToStand(pawn, stand);
                return;
            }

            if (!PawnCanWieldWeapon(itemFromStand, pawn))
            {
                LogSkip(pawn, stand, itemFromStand, "pawn cannot wield stand weapon");
                return;
            }

            if (itemFromPawn != null && !stand.StoreSettings.AllowedToAccept(itemFromPawn))
            {
                LogSkip(pawn, stand, itemFromPawn, "stand does not accept pawn weapon");
                return;
            }

            if (!stand.RemoveHeldWeapon(itemFromStand))
            {
                LogSkip(pawn, stand, itemFromStand, "stand refused to remove weapon");
                return;
            }

            if (itemFromPawn != null)
            {
                pawn.equipment.Remove(itemFromPawn);
                if (!stand.TryAddHeldWeapon(itemFromPawn))
                {
                    LogSkip(pawn, stand, itemFromPawn, "stand rejected pawn weapon; rolling back");
                    pawn.equipment.AddEquipment(itemFromPawn);
                    stand.TryAddHeldWeapon(itemFromStand);
                    return;
                }
            }

            pawn.equipment.AddEquipment(itemFromStand);
        }

        /// <summary>
        /// Stores the pawn's primary weapon only into an empty weapon slot, subject to storage
        /// settings and the quest-lodger unequip rule; a refused add re-equips the weapon.
        /// </summary>
        private static void ReturnWeaponToStand(Pawn pawn, Building_OutfitStand stand)
        {
            ThingWithComps itemFromPawn = pawn.equipment.Primary;
            if (itemFromPawn == null || stand.HeldWeapon != null)
            {
                return;
            }

            if (!stand.StoreSettings.AllowedToAccept(itemFromPawn))
            {
                LogSkip(pawn, stand, itemFromPawn, "stand does not accept returned weapon");
                return;
            }

            if (QuestUtility.IsQuestLodger(pawn) && !EquipmentUtility.QuestLodgerCanUnequip(itemFromPawn, pawn))
            {
                LogSkip(pawn, stand, itemFromPawn, "quest lodger cannot unequip weapon");
                return;
            }

            pawn.equipment.Remove(itemFromPawn);
            if (!stand.TryAddHeldWeapon(itemFromPawn))
            {
                LogSkip(pawn, stand, itemFromPawn, "stand rejected returned weapon; rolling back");
                pawn.equipment.AddEquipment(itemFromPawn);
            }
        }

        /// <summary>
        /// Pawns incapable of violence can't take weapons, and pawns incapable of shooting can't
        /// take ranged ones. Manipulation is required, quest lodgers need permission, and
        /// EquipmentUtility.CanEquip decides last.
        /// </summary>
        private static bool PawnCanWieldWeapon(Thing weapon, Pawn pawn)
        {
            return (!weapon.def.IsWeapon || !pawn.WorkTagIsDisabled(WorkTags.Violent)) &&
                   !(weapon.def.IsRangedWeapon && pawn.WorkTagIsDisabled(WorkTags.Shooting)) &&
                   pawn.health.capacities.CapableOf(PawnCapacityDefOf.Manipulation) &&
                   (!QuestUtility.IsQuestLodger(pawn) || EquipmentUtility.QuestLodgerCanEquip(weapon, pawn)) &&
                   EquipmentUtility.CanEquip(weapon, pawn, out string _, true);
        }

        /// <summary>
        /// Each skipped move is reported as a warning naming the pawn, stand, item and reason, with
        /// "null" for any that is missing.
        /// </summary>
        private static void LogSkip(Pawn pawn, Building_OutfitStand stand, Thing item, string reason)
        {
            Log.Warning("[Outfit Stands Plus Forked] Skipped transfer. Pawn=" + (pawn?.LabelShort ?? "null") +
                        ", Stand=" + (stand?.LabelCap ?? "null") + ", Item=" + (item?.LabelCap ?? "null") +
                        ", Reason=" + reason);
        }
    }
}
