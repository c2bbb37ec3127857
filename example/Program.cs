// The host's part, and no more: load the add-on from the repo root through the stand-in, start a
// game with a colonist and a stand holding gear, assign the colonist, click its use gizmo, tick
// until the job ends, and print what each side holds.
using System;
using System.IO;
using System.Linq;
using OutfitStandsPlusForked.Commands;
using RimWorld;
using UnityEngine;
using Verse;

LoadedModManager.LoadAllPlayData(Path.Combine(Path.GetTempPath(), "OutfitStandsPlusForkedExample"), LoadedModManager.RunningProgramModFolder());
Current.Game = new Game();
Map map = Find.CurrentMap;
Thing Make(string defName, string stuff = null) =>
    ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(defName), stuff == null ? null : DefDatabase<ThingDef>.GetNamed(stuff));

Pawn pawn = PawnGenerator.GeneratePawn("Ada");
pawn.apparel.Wear((Apparel)Make("Apparel_Parka"));
pawn.apparel.Wear((Apparel)Make("Apparel_Pants"));
GenSpawn.Spawn(pawn, new IntVec3(5, 0, 5), map);

var stand = (Building_OutfitStand)Make("OutfitStandsPlus_MechanizedOutfitStand", "WoodLog");
stand.SetFaction(Faction.OfPlayer);
stand.AddApparel((Apparel)Make("Apparel_Duster"));
stand.AddApparel((Apparel)Make("Apparel_CowboyHat"));
stand.TryAddHeldWeapon(Make("Gun_Revolver"));
stand.GetComp<CompPowerTrader>().PowerOn = true;
GenSpawn.Spawn(stand, new IntVec3(10, 0, 10), map);
stand.GetComp<CompAssignableToPawn>().TryAssignPawn(pawn);

Find.Selector.Select(pawn);
OutfitStandsPlusForkedUseCommand use = pawn.GetGizmos().OfType<OutfitStandsPlusForkedUseCommand>().Single();
Console.WriteLine("Clicking: " + use.Label);
use.ProcessInput(new Event());
int ticks = 0;
while (pawn.jobs.curJob != null)
{
    Find.TickManager.DoSingleTick();
    ticks++;
}

Console.WriteLine("Job ended after " + ticks + " ticks.");
Console.WriteLine(pawn.LabelCap + " wears: " + string.Join(", ", pawn.apparel.WornApparel.Select(a => a.Label)) +
                  "; wields: " + (pawn.equipment.Primary?.Label ?? "nothing"));
Console.WriteLine(stand.LabelCap + " holds: " + string.Join(", ", stand.HeldItems.Select(t => t.Label)));
Console.WriteLine("Next click: " + use.Label);
