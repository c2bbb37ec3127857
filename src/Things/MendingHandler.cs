/*
 * Slowly repairs items held by a powered stand. Each call to HandleMending while the stand has
 * power advances a counter; when the counter reaches RareTicksPerMend, the single most damaged
 * held item gains one hit point and the counter resets. The counter is saved with the stand, and
 * the interval is read from mod settings once and then cached.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace OutfitStandsPlusForked.Things
{
    public class MendingHandler : IExposable
    {
        protected Building_OutfitStand OutfitStand;
        public int MendTickCounter = 0;
        /// <summary>
        /// Caching means a later settings change does not affect a handler that has already read
        /// the value.
        /// </summary>
        private int? RareTicksPerMendCached;

        public MendingHandler(Building_OutfitStand stand)
        {
            OutfitStand = stand;
        }

        public int RareTicksPerMend
        {
            get
            {
                if (!RareTicksPerMendCached.HasValue)
                {
                    RareTicksPerMendCached = LoadedModManager.GetMod<OutfitStandsPlusForkedMod>()
                        .GetSettings<OutfitStandsPlusForkedModSettings>().RareTicksPerMend;
                }

                return RareTicksPerMendCached.Value;
            }
        }

        public void MendContents()
        {
            List<Thing> itemsToMend = new List<Thing>(OutfitStand.HeldItems);
            itemsToMend = itemsToMend.FindAll(a => a.HitPoints < a.MaxHitPoints);
            if (itemsToMend.Empty())
            {
                return;
            }

            // Lowest hit points come first; ties keep list order because OrderBy is stable.
            itemsToMend = itemsToMend.OrderBy(a => a.HitPoints).ToList();
            itemsToMend.First().HitPoints++;
        }

        public void HandleMending()
        {
            CompPowerTrader powerComp = OutfitStand.GetComp<CompPowerTrader>();
            if (powerComp == null)
            {
                return;
            }

            // While unpowered, the counter keeps its value but stops advancing; a stand with no
            // power comp never mends.
            if (powerComp.PowerOn)
            {
                MendTickCounter++;
            }

            if (MendTickCounter >= RareTicksPerMend)
            {
                MendContents();
                MendTickCounter = 0;
            }
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref MendTickCounter, "OutfitStandsPlusMendTickCounter");
        }
    }
}
