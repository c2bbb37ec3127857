/*
 * At game startup, once defs are loaded, takes the mechanized and mending stand defs and their
 * research projects out of play when the matching static flags are set. Hiding a thing def zeroes
 * its value, blocks trade, empties its categories and tags, and removes it from its build menu
 * category, while research defs are deleted from the def database outright. A third flag only
 * turns off the interaction cell on all four stand defs.
 */
using System.Reflection;
using RimWorld;
using Verse;

namespace OutfitStandsPlusForked
{
    [StaticConstructorOnStartup]
    internal static class OutfitStandsRemovalUtility
    {
        /// <summary>
        /// A static constructor runs once per process, so flags changed in the settings window take
        /// effect only on a later start.
        /// </summary>
        static OutfitStandsRemovalUtility()
        {
            if (OutfitStandsPlusForkedModSettings.RemoveMechanizedStands)
            {
                HideThing(DefDatabase<ThingDef>.GetNamed("OutfitStandsPlus_MechanizedOutfitStand"));
                HideThing(DefDatabase<ThingDef>.GetNamed("OutfitStandsPlus_MechanizedKidOutfitStand"));
                HideResearch(DefDatabase<ResearchProjectDef>.GetNamed("OutfitStandsPlus_MechanizedOutfitStandsResearch"));
            }

            if (OutfitStandsPlusForkedModSettings.RemoveMendingStands)
            {
                HideThing(DefDatabase<ThingDef>.GetNamed("OutfitStandsPlus_MendingOutfitStand"));
                HideThing(DefDatabase<ThingDef>.GetNamed("OutfitStandsPlus_MendingKidOutfitStand"));
                HideResearch(DefDatabase<ResearchProjectDef>.GetNamed("OutfitStandsPlus_MendingOutfitStandsResearch"));
            }

            if (OutfitStandsPlusForkedModSettings.RemoveInteractionCells)
            {
                RemoveInteractionSpot(DefDatabase<ThingDef>.GetNamed("OutfitStandsPlus_MechanizedOutfitStand"));
                RemoveInteractionSpot(DefDatabase<ThingDef>.GetNamed("OutfitStandsPlus_MechanizedKidOutfitStand"));
                RemoveInteractionSpot(DefDatabase<ThingDef>.GetNamed("OutfitStandsPlus_MendingOutfitStand"));
                RemoveInteractionSpot(DefDatabase<ThingDef>.GetNamed("OutfitStandsPlus_MendingKidOutfitStand"));
            }
        }

        private static void HideThing(ThingDef def)
        {
            def.BaseMarketValue = 0f;
            def.tradeability = Tradeability.None;
            def.thingCategories?.Clear();
            def.thingSetMakerTags?.Clear();

            // The old category is kept before the field is nulled because calling its
            // ResolveReferences rebuilds that category's designator list from the defs that still
            // name it, which drops this stand from the build menu.
            var designationCategory = def.designationCategory;
            def.designationCategory = null;
            designationCategory.ResolveReferences();

            def.researchPrerequisites = null;
            def.minifiedDef = null;
            def.building.claimable = false;
            def.building.storageGroupTag = null;
            def.building.buildingTags?.Clear();
        }

        private static void HideResearch(ResearchProjectDef def)
        {
            // DefDatabase's Remove is non-public, so it is looked up and called by reflection,
            // with the def passed as the only argument to that static method.
            typeof(DefDatabase<ResearchProjectDef>)
                .GetMethod("Remove", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { def });
        }

        private static void RemoveInteractionSpot(ThingDef def)
        {
            def.hasInteractionCell = false;
        }
    }
}
