/*
 * Adds no members to the base outfit stand.
 */
using RimWorld;

namespace OutfitStandsPlusForked.Things
{
    public class MechanizedOutfitStand : Building_OutfitStand
    {
    }
}
