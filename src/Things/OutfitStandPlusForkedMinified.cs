/*
 * A minified crate for outfit stands that copes with having no inner stand and empties the stand
 * when deconstructed. Each label, graphic, print and inspect override checks HasInnerThing and
 * falls back to the default graphic or a translated invalid-stand text. A warning about the
 * missing stand is logged only once. Destroy drops each held item near the crate before the base
 * destroy runs.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;

namespace OutfitStandsPlusForked.Things
{
    public class OutfitStandPlusForkedMinified : MinifiedThing
    {
        /// <summary>
        /// Static, so the warning appears once for all crates for the life of the process.
        /// </summary>
        private static bool loggedMissingInnerThing;

        private bool HasInnerThing => InnerThing != null;

        public override string LabelNoCount
        {
            get
            {
                if (!HasInnerThing)
                {
                    return "OutfitStandsPlusForked_InvalidMinifiedStandLabel".Translate();
                }

                return base.LabelNoCount;
            }
        }

        public override Graphic Graphic
        {
            get
            {
                if (!HasInnerThing)
                {
                    return DefaultGraphic;
                }

                return base.Graphic;
            }
        }

        protected override Graphic LoadCrateFrontGraphic()
        {
            if (!HasInnerThing)
            {
                return DefaultGraphic;
            }

            return base.LoadCrateFrontGraphic();
        }

        public override void Print(SectionLayer layer)
        {
            if (HasInnerThing)
            {
                base.Print(layer);
                return;
            }

            LogMissingInnerThingOnce();
            DefaultGraphic.Print(layer, this, 0f);
        }

        protected override void DrawAt(Vector3 drawLoc, bool flip = false)
        {
            if (HasInnerThing)
            {
                base.DrawAt(drawLoc, flip);
                return;
            }

            LogMissingInnerThingOnce();
            // With no inner thing, Graphic resolves to DefaultGraphic through the override above.
            Graphic.Draw(drawLoc, Rotation, this);
        }

        public override string GetInspectString()
        {
            if (!HasInnerThing)
            {
                return "OutfitStandsPlusForked_InvalidMinifiedStandInspect".Translate();
            }

            return base.GetInspectString();
        }

        public override void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            // Only a spawned crate that is deconstructed with a stand inside drops its contents;
            // other destroy modes and non-stand inner things go straight to the base.
            if (Spawned && Map != null && InnerThing != null && mode == DestroyMode.Deconstruct)
            {
                Building_OutfitStand innerStand = InnerThing as Building_OutfitStand;
                if (innerStand == null)
                {
                    base.Destroy(mode);
                    return;
                }

                // The list is copied because removing items edits HeldItems during the loop;
                // entries that are not apparel are treated as the held weapon.
                foreach (Thing held in new List<Thing>(innerStand.HeldItems))
                {
                    if (held is Apparel apparel)
                    {
                        innerStand.RemoveApparel(apparel);
                        GenDrop.TryDropSpawn(apparel, PositionHeld, Map, ThingPlaceMode.Near, out _);
                    }
                    else
                    {
                        innerStand.RemoveHeldWeapon(held);
                        GenDrop.TryDropSpawn(held, PositionHeld, Map, ThingPlaceMode.Near, out _);
                    }
                }
            }

            base.Destroy(mode);
        }

        private static void LogMissingInnerThingOnce()
        {
            if (loggedMissingInnerThing)
            {
                return;
            }

            loggedMissingInnerThing = true;
            Log.Warning("[Outfit Stands Plus Forked] OutfitStandPlusForkedMinified was spawned without an inner stand. This is usually caused by dev-spawning the internal minified crate def directly.");
        }
    }
}
