/*
 * Detects whether either of two other gear-changing add-ons is active, and recognizes their jobs,
 * plus vanilla Wear and RemoveApparel, by def name. The active-mod checks are computed once and
 * then cached, and HasExternalGearFlowQueued reports nothing unless one of those add-ons is
 * loaded. LogExternalGearFlowOnce emits a single warning across all pawns and stands.
 */
using System.Linq;
using Verse;
using Verse.AI;

namespace OutfitStandsPlusForked.Utility
{
    public static class OutfitStandCompatibilityUtility
    {
        /// <summary>
        /// Lazy delays the mod list lookup until first use and caches the answer, so repeated
        /// checks don't search the mod list again.
        /// </summary>
        private static readonly System.Lazy<bool> GearUpAndGoLoaded = new System.Lazy<bool>(() =>
            ModLister.GetActiveModWithIdentifier("jungooji.GearUpAndGo") != null);

        private static readonly System.Lazy<bool> DefensivePositionsLoaded = new System.Lazy<bool>(() =>
            ModLister.GetActiveModWithIdentifier("GonDragon.DefensivePositions") != null);

        private static bool loggedGearFlow;

        public static bool IsCompatibilityModLoaded => GearUpAndGoLoaded.Value || DefensivePositionsLoaded.Value;

        public static bool IsExternalGearFlowJob(Job job)
        {
            if (job?.def == null)
            {
                return false;
            }

            string defName = job.def.defName;
            return defName == "GearUpAndGo" ||
                   defName == "DPDraftToPosition" ||
                   defName == "Wear" ||
                   defName == "RemoveApparel";
        }

        public static bool HasExternalGearFlowQueued(Pawn pawn)
        {
            // With neither add-on active, this returns false even when a vanilla Wear job is
            // queued.
            if (pawn?.jobs == null || !IsCompatibilityModLoaded)
            {
                return false;
            }

            return IsExternalGearFlowJob(pawn.jobs.curJob) ||
                   pawn.jobs.jobQueue.Any(queuedJob => IsExternalGearFlowJob(queuedJob.job));
        }

        public static void LogExternalGearFlowOnce(Pawn pawn, Thing stand)
        {
            if (loggedGearFlow)
            {
                return;
            }

            // Set before logging and never reset, so only the first call ever warns, whichever
            // pawn triggers it.
            loggedGearFlow = true;
            Log.Warning("[Outfit Stands Plus Forked] Detected external gear flow while using stand. Pawn=" +
                        (pawn?.LabelShort ?? "null") +
                        ", Stand=" + (stand?.LabelCap ?? "null") +
                        ". Transfers will be revalidated to avoid stale apparel moves.");
        }
    }
}
