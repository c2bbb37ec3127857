/*
 * Defines a comp, attached by default through its properties class, that keeps a saved toggle for
 * whether items may be added to the stand. It also scales equip durations by a mod setting chosen
 * by the stand's power state. That setting is a percent, which EquipSpeedFactor turns into a
 * multiplier.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using System;
using Verse;

namespace OutfitStandsPlusForked.ThingComps
{
    public class CompProperties_OutfitStandsPlusForkedMainComp : CompProperties
    {
        public CompProperties_OutfitStandsPlusForkedMainComp()
        {
            compClass = typeof(OutfitStandsPlusForkedMainComp);
        }

        /// <summary>
        /// Lets a def attach a different comp class.
        /// </summary>
        public CompProperties_OutfitStandsPlusForkedMainComp(Type compClass)
        {
            this.compClass = compClass;
        }
    }
    public class OutfitStandsPlusForkedMainComp : ThingComp
    {
        public bool AllowAddingItems
        {
            get => _allowAddingItems;
            set => _allowAddingItems = value;
        }

        public decimal EquipSpeedFactor
        {
            get
            {
                CompPowerTrader comp = parent.GetComp<CompPowerTrader>();
                OutfitStandsPlusForkedModSettings settings = LoadedModManager.GetMod<OutfitStandsPlusForkedMod>()
                    .GetSettings<OutfitStandsPlusForkedModSettings>();
                // Stands that are unpowered or have no power comp use the unpowered setting; e.g.
                // a setting of 50 becomes 0.5.
                return (comp != null && comp.PowerOn ? settings.EquipSpeedFactorPowered : settings.EquipSpeedFactorUnpowered) *
                       0.01M;
            }
        }

        public int ApplyEquipSpeedFactor(int duration)
        {
            // The cast truncates toward zero: 125 ticks at 0.5 gives 62.
            return (int)(duration * EquipSpeedFactor);
        }

        private bool _allowAddingItems = true;

        public override void PostExposeData()
        {
            base.PostExposeData();
            // Defaults to true when the value is missing from the save.
            Scribe_Values.Look(ref _allowAddingItems, "_allowAddingItems", true);
        }

        public override IEnumerable<Gizmo> CompGetGizmosExtra()
        {
            yield return new Command_Toggle
            {
                icon = TexCommand.ForbidOff,
                isActive = () => AllowAddingItems,
                defaultLabel = "OutfitStandsPlusForked_AllowAddingItems_Label".Translate(),
                defaultDesc = "OutfitStandsPlusForked_AllowAddingItems_Desc".Translate(),
                toggleAction = delegate
                {
                    AllowAddingItems = !AllowAddingItems;
                }
            };
        }
    }
}
