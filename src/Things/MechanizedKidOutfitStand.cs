/*
 * Adds no members to the base kid outfit stand.
 */
using RimWorld;

namespace OutfitStandsPlusForked.Things
{
    public class MechanizedKidOutfitStand : Building_KidOutfitStand
    {
    }
}
