/*
 * A mechanized outfit stand that mends its held items on each rare tick through a MendingHandler
 * saved with the building.
 */
using Verse;

namespace OutfitStandsPlusForked.Things
{
    public class MendingOutfitStand : MechanizedOutfitStand
    {
        private MendingHandler MendingHandler;

        public MendingOutfitStand()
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
            // Passing this stand as the constructor argument rebinds a loaded handler to its
            // owner.
            Scribe_Deep.Look(ref MendingHandler, "OutfitStandsPlusMendingHandler", this);
        }
    }
}
