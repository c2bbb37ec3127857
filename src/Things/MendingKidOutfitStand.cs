/*
 * A kid-sized stand that mends through the same MendingHandler wiring as the adult version but
 * derives directly from the base kid stand.
 */
using RimWorld;
using Verse;

namespace OutfitStandsPlusForked.Things
{
    public class MendingKidOutfitStand : Building_KidOutfitStand
    {
        private MendingHandler MendingHandler;

        public MendingKidOutfitStand()
        {
            MendingHandler = new MendingHandler(this);
        }

        public override void TickRare()
        {
            MendingHandler.HandleMending();
            base.TickRare();
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Deep.Look(ref MendingHandler, "OutfitStandsPlusMendingHandler", this);
        }
    }
}
