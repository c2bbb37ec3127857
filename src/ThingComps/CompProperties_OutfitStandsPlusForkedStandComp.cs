/*
 * A properties class that attaches OutfitStandsPlusForkedStandComp to a stand def.
 */
using Verse.AI;
using RimWorld;
using Verse;

namespace OutfitStandsPlusForked.ThingComps
{
    public class CompProperties_OutfitStandsPlusForkedStandComp : CompProperties
    {
        public CompProperties_OutfitStandsPlusForkedStandComp()
        {
            compClass = typeof(OutfitStandsPlusForkedStandComp);
        }
    }
}
