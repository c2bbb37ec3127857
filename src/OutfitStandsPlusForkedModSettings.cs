/*
 * Holds the add-on's saved options: the mending interval and two equip speed factors as
 * per-instance fields, and three stand-removal flags as static fields that other code can read
 * without an instance. ExposeData writes and reads all six under fixed keys, and a key missing on
 * load falls back to its matching default constant.
 */
using Verse;

namespace OutfitStandsPlusForked
{
    public class OutfitStandsPlusForkedModSettings : ModSettings
    {
        public int RareTicksPerMend = RareTicksPerMendDefault;

        public int EquipSpeedFactorPowered          = EquipSpeedFactorPoweredDefault;
        public int EquipSpeedFactorUnpowered        = EquipSpeedFactorUnpoweredDefault;

        /// <summary>
        /// The settings window's restore button and ExposeData's load fallback both read these
        /// defaults, so changing one here changes both.
        /// </summary>
        public static int RareTicksPerMendDefault = 10;

        public static int EquipSpeedFactorPoweredDefault = 25;
        public static int EquipSpeedFactorUnpoweredDefault = 100;

        public static bool RemoveMechanizedStandsDefault = false;
        public static bool RemoveMendingStandsDefault = false;
        public static bool RemoveInteractionCellsDefault = false;

        /// <summary>
        /// Every settings instance shares one static copy of these flags, and the startup removal
        /// code reads them directly; ExposeData still saves and loads them through this instance.
        /// </summary>
        public static bool RemoveMechanizedStands = RemoveMechanizedStandsDefault;
        public static bool RemoveMendingStands = RemoveMendingStandsDefault;
        public static bool RemoveInteractionCells = RemoveInteractionCellsDefault;

        public OutfitStandsPlusForkedModSettings() : base()
        {
        }

        public override void ExposeData()
        {
            base.ExposeData();

            Scribe_Values.Look<int>(ref RareTicksPerMend, "RareTicksPerMend", RareTicksPerMendDefault);

            Scribe_Values.Look<int>(ref EquipSpeedFactorPowered, "EquipSpeedFactorPowered", EquipSpeedFactorPoweredDefault);
            Scribe_Values.Look<int>(ref EquipSpeedFactorUnpowered, "EquipSpeedFactorUnpowered", EquipSpeedFactorUnpoweredDefault);

            Scribe_Values.Look<bool>(ref RemoveMechanizedStands, "RemoveMechanizedStands", RemoveMechanizedStandsDefault);
            Scribe_Values.Look<bool>(ref RemoveMendingStands, "RemoveMendingStands", RemoveMendingStandsDefault);
            Scribe_Values.Look<bool>(ref RemoveInteractionCells, "RemoveInteractionCells", RemoveInteractionCellsDefault);
        }
    }
}
