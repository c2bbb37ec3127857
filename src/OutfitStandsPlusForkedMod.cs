/*
 * Builds the add-on's settings window and owns the loaded settings object. The constructor loads
 * saved values through GetSettings, and each draw of the window binds its controls straight to
 * those values: an integer entry for the mending interval, two numeric fields for the equip
 * factors and three checkboxes on the static removal flags. A restore button copies every default
 * back in one click.
 */
using UnityEngine;
using Verse;

namespace OutfitStandsPlusForked
{
    public class OutfitStandsPlusForkedMod : Mod
    {
        /// <summary>
        /// Set once in the constructor; the window edits this instance in place, so there is no
        /// copy to keep in sync.
        /// </summary>
        public OutfitStandsPlusForkedModSettings Settings;

        public OutfitStandsPlusForkedMod(ModContentPack content) : base(content)
        {
            Settings = GetSettings<OutfitStandsPlusForkedModSettings>();
        }

        public override void DoSettingsWindowContents(Rect inRect)
        {
            var list = new Listing_Standard();
            list.Begin(inRect);

            list.Label("OutfitStandsPlusForked_RareTicksPerMendModSetting_Label".Translate(), -1, "OutfitStandsPlusForked_RareTicksPerMendModSetting_Tooltip".Translate());
            // The text buffer is rebuilt from the stored value on every draw, so the field always
            // shows the current number, including right after the defaults are restored.
            var rareTicksString = Settings.RareTicksPerMend.ToString();
            // The last argument is the multiplier for IntEntry's adjust buttons, here 1.
            list.IntEntry(ref Settings.RareTicksPerMend, ref rareTicksString, 1);

            list.Label("OutfitStandsPlusForked_EquipSpeedFactorPowered_Label".Translate(), -1, "OutfitStandsPlusForked_EquipSpeedFactor_Tooltip".Translate());
            var equipSpeedFactorPoweredString = Settings.EquipSpeedFactorPowered.ToString();
            // The last argument is the minimum accepted, so a negative factor is not taken; both
            // equip factors share one tooltip.
            list.TextFieldNumeric<int>(ref Settings.EquipSpeedFactorPowered, ref equipSpeedFactorPoweredString, 0);

            list.Label("OutfitStandsPlusForked_EquipSpeedFactorUnpowered_Label".Translate(), -1, "OutfitStandsPlusForked_EquipSpeedFactor_Tooltip".Translate());
            var equipSpeedFactorUnpoweredString = Settings.EquipSpeedFactorUnpowered.ToString();
            list.TextFieldNumeric<int>(ref Settings.EquipSpeedFactorUnpowered, ref equipSpeedFactorUnpoweredString, 0);

            list.GapLine();

            // These checkboxes bind to the static flags, not to the Settings instance.
            list.CheckboxLabeled("OutfitStandsPlusForked_RemoveInteractionCells".Translate(), ref OutfitStandsPlusForkedModSettings.RemoveInteractionCells, "OutfitStandsPlusForked_RemoveInteractionCells_Tooltip".Translate());
            list.CheckboxLabeled("OutfitStandsPlusForked_RemoveMechanizedStands".Translate(), ref OutfitStandsPlusForkedModSettings.RemoveMechanizedStands, "OutfitStandsPlusForked_RemoveMechanizedStands_Tooltip".Translate());
            list.CheckboxLabeled("OutfitStandsPlusForked_RemoveMendingStands".Translate(), ref OutfitStandsPlusForkedModSettings.RemoveMendingStands, "OutfitStandsPlusForked_RemoveMendingStands_Tooltip".Translate());

            list.GapLine();

            // Puts back all six values, including the static flags, with no confirmation step.
            if (list.ButtonText("OutfitStandsPlusForked_RestoreDefaultSettings_Label".Translate()))
            {
                Settings.RareTicksPerMend = OutfitStandsPlusForkedModSettings.RareTicksPerMendDefault;
                Settings.EquipSpeedFactorPowered = OutfitStandsPlusForkedModSettings.EquipSpeedFactorPoweredDefault;
                Settings.EquipSpeedFactorUnpowered = OutfitStandsPlusForkedModSettings.EquipSpeedFactorUnpoweredDefault;
                OutfitStandsPlusForkedModSettings.RemoveMechanizedStands = OutfitStandsPlusForkedModSettings.RemoveMechanizedStandsDefault;
                OutfitStandsPlusForkedModSettings.RemoveMendingStands = OutfitStandsPlusForkedModSettings.RemoveMendingStandsDefault;
                OutfitStandsPlusForkedModSettings.RemoveInteractionCells = OutfitStandsPlusForkedModSettings.RemoveInteractionCellsDefault;
            }

            list.End();
            base.DoSettingsWindowContents(inRect);
        }

        public override string SettingsCategory()
        {
            return "OutfitStandsPlusForked_ModName".Translate();
        }
    }
}
