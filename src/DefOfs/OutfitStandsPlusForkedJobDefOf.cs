/*
 * The DefOf attribute fills the field with the JobDef whose name matches the field name.
 */
using RimWorld;
using Verse;

namespace OutfitStandsPlusForked.DefOfs;

[DefOf]
public class OutfitStandsPlusForkedJobDefOf
{
    public static JobDef OutfitStandsPlus_JobReturnToStand;
}
