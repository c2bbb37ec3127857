/*
 * Job driver that walks a pawn to an outfit stand, waits, and then hands the swap to
 * OutfitStandTransferUtility.ReturnToStand. Notify_Starting predicts which worn apparel the stand
 * takes and which stand apparel goes to the pawn, and keeps both sets, saved by reference. It also
 * works out the wait length from each moved item's EquipDelay. The stand's main comp, if present,
 * may scale that wait.
 */
using System.Collections.Generic;
using OutfitStandsPlusForked.ThingComps;
using OutfitStandsPlusForked.Utility;
using RimWorld;
using Verse;
using Verse.AI;

namespace OutfitStandsPlusForked.Jobs
{
    public class JobDriver_OutfitStandsPlusForkedReturnToStand : JobDriver
    {
        private int duration;

        private HashSet<Apparel> wornApparelToTransferToStand;

        private HashSet<Apparel> standApparelToTransferToPawn;

        /// <summary>
        /// Target A must be a Building_OutfitStand, because the cast throws for any other thing.
        /// </summary>
        private Building_OutfitStand OutfitStand => (Building_OutfitStand)job.targetA.Thing;

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref duration, "duration");
            Scribe_Collections.Look(ref wornApparelToTransferToStand, "wornApparelToTransferToStand", LookMode.Reference);
            Scribe_Collections.Look(ref standApparelToTransferToPawn, "standApparelToTransferToPawn", LookMode.Reference);
        }

        public override bool TryMakePreToilReservations(bool errorOnFailed)
        {
            // Reserves the stand for this job with one claimant, so a second pawn can't run the
            // same job on it at once.
            return pawn.Reserve(job.targetA, job, 1, -1, null, errorOnFailed);
        }

        public override void Notify_Starting()
        {
            base.Notify_Starting();
            standApparelToTransferToPawn = new HashSet<Apparel>();
            wornApparelToTransferToStand = new HashSet<Apparel>();
            // One list per side is iterated, while the "planned" copies are edited to model what
            // the pawn and stand will hold after the swap.
            List<Apparel> wornApparel = new List<Apparel>(pawn.apparel.WornApparel);
            List<Apparel> plannedPawnApparel = new List<Apparel>(pawn.apparel.WornApparel);
            List<Thing> heldItems = new List<Thing>(OutfitStand.HeldItems);
            List<Thing> plannedStandItems = new List<Thing>(OutfitStand.HeldItems);
            duration = 0;
            foreach (Apparel item in wornApparel)
            {
                // A worn item moves only if the stand's storage settings accept it and it isn't
                // locked; EquipDelay in seconds times 60 gives ticks, so 1.5 adds 90, truncated
                // toward zero.
                if (OutfitStand.StoreSettings.AllowedToAccept(item) && !pawn.apparel.IsLocked(item))
                {
                    wornApparelToTransferToStand.Add(item);
                    plannedPawnApparel.Remove(item);
                    plannedStandItems.Add(item);
                    duration += (int)(item.GetStatValue(StatDefOf.EquipDelay) * 60.0);
                }
            }
            // A stand item stays only if the stand accepts it and it fits with every other item in
            // the predicted contents, incoming apparel included; a held duster meeting an incoming
            // duster fails CanWearTogether, so the held one goes to the pawn.
            foreach (Thing item in heldItems)
            {
                if (item is Apparel apparel)
                {
                    bool canStayOnStand = true;
                    if (OutfitStand.StoreSettings.AllowedToAccept(apparel))
                    {
                        foreach (Thing otherItem in plannedStandItems)
                        {
                            if (otherItem is Apparel otherApparel && apparel != otherApparel && !ApparelUtility.CanWearTogether(apparel.def, otherApparel.def, pawn.RaceProps.body))
                            {
                                canStayOnStand = false;
                                break;
                            }
                        }
                    }
                    else
                    {
                        canStayOnStand = false;
                    }
                    if (!canStayOnStand)
                    {
                        standApparelToTransferToPawn.Add(apparel);
                        plannedStandItems.Remove(apparel);
                        plannedPawnApparel.Add(apparel);
                        duration += (int)(apparel.GetStatValue(StatDefOf.EquipDelay) * 60.0);
                    }
                }
            }
            // The summed ticks are replaced by the main comp's scaled value only when the stand
            // has that comp.
            if (OutfitStand.GetComp<OutfitStandsPlusForkedMainComp>() is OutfitStandsPlusForkedMainComp mainComp)
            {
                duration = mainComp.ApplyEquipSpeedFactor(duration);
            }
        }

        protected override IEnumerable<Toil> MakeNewToils()
        {
            this.FailOnBurningImmobile(TargetIndex.A);

            yield return Toils_Goto.GotoThing(TargetIndex.A, PathEndMode.InteractionCell).FailOnDespawnedNullOrForbidden(TargetIndex.A);

            // Waits for the duration computed in Notify_Starting and shows a progress bar over the
            // stand.
            Toil waitToil = ToilMaker.MakeToil("MakeNewToils");
            waitToil.WithProgressBarToilDelay(TargetIndex.A);
            waitToil.defaultCompleteMode = ToilCompleteMode.Delay;
            waitToil.defaultDuration = duration;
            yield return waitToil;

            // The transfer runs as a finish action of this instant toil, so it happens just after
            // the wait ends.
            Toil transferToil = ToilMaker.MakeToil("MakeNewToils");
            transferToil.AddFinishAction(DoTransfer);
            transferToil.defaultCompleteMode = ToilCompleteMode.Instant;
            yield return transferToil;
        }

        private void DoTransfer()
        {
            OutfitStandTransferUtility.ReturnToStand(pawn, OutfitStand);
        }

        /// <summary>
        /// Rejects any weapon for pawns with violence disabled, ranged weapons for pawns with
        /// shooting disabled, pawns without manipulation, and quest lodgers the quest rules bar;
        /// all others go to EquipmentUtility.CanEquip.
        /// </summary>
        private static bool PawnCanWieldWeapon(Thing weapon, Pawn p)
        {
            if (weapon.def.IsWeapon && p.WorkTagIsDisabled(WorkTags.Violent))
            {
                return false;
            }

            if (weapon.def.IsRangedWeapon && p.WorkTagIsDisabled(WorkTags.Shooting))
            {
                return false;
            }

            if (!p.health.capacities.CapableOf(PawnCapacityDefOf.Manipulation))
            {
                return false;
            }

            if (QuestUtility.IsQuestLodger(p) && !EquipmentUtility.QuestLodgerCanEquip(weapon, p))
            {
                return false;
            }

            return EquipmentUtility.CanEquip(weapon, p, out string _);
        }
    }
}
