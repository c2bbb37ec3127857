// Tests of the rules, branches and error paths that the jobs rest on, grouped by part.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using OutfitStandsPlusForked.Commands;
using OutfitStandsPlusForked.DefOfs;
using OutfitStandsPlusForked.ThingComps;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;
using Xunit;

namespace OutfitStandsPlusForked.Tests;

public class RuleTests : Host
{
    /// <summary>
    /// Ticks until the pawn has no job, up to Host's 10000-tick limit, so a job that never ends
    /// can't hang the test.
    /// </summary>
    private static void RunJob(Pawn pawn, JobDef def, Thing stand)
    {
        pawn.jobs.TryTakeOrderedJob(JobMaker.MakeJob(def, stand));
        TickUntilIdle(pawn);
    }

    [Fact]
    public void SettingsWindow_RestoreButtonPutsBackAllSixDefaults()
    {
        OutfitStandsPlusForkedModSettings settings = ModInstance.Settings;
        (settings.RareTicksPerMend, settings.EquipSpeedFactorPowered, settings.EquipSpeedFactorUnpowered) = (3, 4, 5);
        OutfitStandsPlusForkedModSettings.RemoveMechanizedStands = true;
        OutfitStandsPlusForkedModSettings.RemoveMendingStands = true;
        OutfitStandsPlusForkedModSettings.RemoveInteractionCells = true;
        Find.WindowStack.Add(new Dialog_ModSettings(ModInstance));
        Frame();
        Widgets.Click("Restore default settings");
        Frame();
        // Defaults are 10 rare ticks per mend, 25 percent powered, 100 percent unpowered and all
        // three flags off.
        Assert.Equal((10, 25, 100), (settings.RareTicksPerMend, settings.EquipSpeedFactorPowered, settings.EquipSpeedFactorUnpowered));
        Assert.False(OutfitStandsPlusForkedModSettings.RemoveMechanizedStands || OutfitStandsPlusForkedModSettings.RemoveMendingStands || OutfitStandsPlusForkedModSettings.RemoveInteractionCells);
    }

    [Fact]
    public void Assignment_ExtraOldAssignmentsAreCutToFirstOnLoad()
    {
        Pawn ada = Colonist("Ada"), bo = Colonist("Bo");
        Building_OutfitStand stand = Stand(owner: ada);
        // Reflection adds Bo next to Ada in the private list, a state TryAssignPawn would not
        // make.
        var assigned = (List<Pawn>)typeof(CompAssignableToPawn).GetField("assignedPawns", BindingFlags.Instance | BindingFlags.NonPublic)
            .GetValue(stand.GetComp<CompAssignableToPawn>());
        assigned.Add(bo);
        string path = NewFolder() + ".xml";
        GameDataSaveLoader.SaveGame(path);
        // Loading cuts the list to its first pawn, Ada, and logs a line.
        GameDataSaveLoader.LoadGame(path);
        var loaded = Find.CurrentMap.listerBuildings.AllBuildingsColonistOfClass<Building_OutfitStand>().Single();
        Assert.Equal(new[] { "Ada" }, loaded.GetComp<CompAssignableToPawn>().AssignedPawns.Select(p => p.LabelShort));
        Assert.Contains(Log.Lines, l => l.Contains("Trimmed legacy armor stand assignments"));
    }

    [Fact]
    public void Swap_LockedOrRefusedClashingPieceKeepsTheStandPieceOnTheStand()
    {
        Pawn ada = Colonist("Ada"), bo = Colonist("Bo", DevelopmentalStage.Adult, "Apparel_Parka");
        // locked: true makes this parka one Ada may not take off.
        ada.apparel.Wear(Make<Apparel>("Apparel_Parka"), locked: true);
        Building_OutfitStand locked = Stand(owner: ada, held: "Apparel_Duster"), refusing = Stand(owner: bo, held: "Apparel_Duster");
        // Bo's parka is not locked, but his stand now refuses it, so the stand can't take it in
        // exchange.
        refusing.StoreSettings.filter.SetAllow(Def("Apparel_Parka"), false);
        RunJob(ada, JobDefOf.UseOutfitStand, locked);
        RunJob(bo, JobDefOf.UseOutfitStand, refusing);
        // Both pawns end the same way, keeping the parka while the duster stays on the stand, and
        // each case logs its own reason.
        foreach ((Pawn pawn, Building_OutfitStand stand) in new[] { (ada, locked), (bo, refusing) })
        {
            Assert.Equal(new[] { "Apparel_Parka" }, Worn(pawn));
            Assert.Equal(new[] { "Apparel_Duster" }, Held(stand));
        }
        Assert.Contains(Log.Lines, l => l.EndsWith("Reason=conflicts with locked apparel"));
        Assert.Contains(Log.Lines, l => l.EndsWith("Reason=conflicting pawn apparel is not accepted by stand"));
    }

    [Fact]
    public void Swap_RemovedPieceThatNeitherStandNorPawnTakesIsDropped()
    {
        // The hat becomes a two-layer leg piece: it clashes with the locked pants and the duster,
        // not with the parka, so it stays on the stand and the stand then refuses the duster.
        ApparelProperties legPiece = Def("Apparel_CowboyHat").apparel;
        (legPiece.layers, legPiece.bodyPartGroups) = (new List<string> { "OnSkin", "Shell" }, new List<string> { "Legs" });
        // The shared def is changed before the stand's hat is made, so that hat carries the new
        // layers.
        Pawn ada = Colonist("Ada", DevelopmentalStage.Adult, "Apparel_Duster");
        ada.apparel.Wear(Make<Apparel>("Apparel_Pants"), locked: true);
        Building_OutfitStand stand = Stand(owner: ada, held: new[] { "Apparel_Parka", "Apparel_CowboyHat" });
        RunJob(ada, JobDefOf.UseOutfitStand, stand);
        // The parka goes on and the duster comes off; with the stand refusing it and no room on
        // Ada, the duster is dropped.
        Assert.Equal(new[] { "Apparel_Pants", "Apparel_Parka" }, Worn(ada));
        Assert.Equal(new[] { "Apparel_CowboyHat" }, Held(stand));
        Assert.Contains(Find.CurrentMap.things, t => t.def.defName == "Apparel_Duster" && t.Spawned);
    }

    [Fact]
    public void Swap_PawnIncapableOfViolenceLeavesWeaponsWhereTheyAre()
    {
        Pawn ada = Colonist("Ada");
        // Disabling violent work is what makes weapons stay put during the swap.
        ada.CombinedDisabledWorkTags = WorkTags.Violent;
        ada.equipment.AddEquipment(Make<ThingWithComps>("MeleeWeapon_Knife"));
        Building_OutfitStand stand = Stand(owner: ada, held: "Gun_Revolver");
        RunJob(ada, JobDefOf.UseOutfitStand, stand);
        // Neither weapon moves: the knife stays in hand and the revolver on the stand.
        Assert.Equal("MeleeWeapon_Knife", ada.equipment.Primary.def.defName);
        Assert.Equal("Gun_Revolver", stand.HeldWeapon.def.defName);
    }

    [Fact]
    public void Swap_WithoutStandWeaponStoresThePawnsWeapon()
    {
        Pawn ada = Colonist("Ada");
        ada.equipment.AddEquipment(Make<ThingWithComps>("MeleeWeapon_Knife"));
        Building_OutfitStand stand = Stand(owner: ada, held: "Apparel_Duster");
        RunJob(ada, JobDefOf.UseOutfitStand, stand);
        // The stand's weapon slot is empty, so the knife is stored and Ada ends unarmed.
        Assert.Null(ada.equipment.Primary);
        Assert.Equal("MeleeWeapon_Knife", stand.HeldWeapon.def.defName);
    }

    [Fact]
    public void Return_LockedPieceStaysWornAndWeaponGoesOnlyIntoEmptySlot()
    {
        Pawn ada = Colonist("Ada", DevelopmentalStage.Adult, "Apparel_Pants");
        ada.apparel.Wear(Make<Apparel>("Apparel_Parka"), locked: true);
        ada.equipment.AddEquipment(Make<ThingWithComps>("MeleeWeapon_Knife"));
        Building_OutfitStand stand = Stand(owner: ada, held: "Gun_Revolver");
        RunJob(ada, OutfitStandsPlusForkedJobDefOf.OutfitStandsPlus_JobReturnToStand, stand);
        Assert.Equal(new[] { "Apparel_Parka" }, Worn(ada));
        // The stand's only weapon slot already holds the revolver, so the knife stays with Ada
        // while the pants go onto the stand.
        Assert.Equal(new[] { "Apparel_Pants", "Gun_Revolver" }, Held(stand));
        Assert.Equal("MeleeWeapon_Knife", ada.equipment.Primary.def.defName);
    }

    [Fact]
    public void Return_StandPieceTheStandNoLongerAcceptsGoesToThePawn()
    {
        Pawn ada = Colonist("Ada", DevelopmentalStage.Adult, "Apparel_Pants");
        Building_OutfitStand stand = Stand(owner: ada, held: "Apparel_CowboyHat");
        // The filter changes after the hat is already held, so the stand keeps a piece it no
        // longer accepts.
        stand.StoreSettings.filter.SetAllow(Def("Apparel_CowboyHat"), false);
        RunJob(ada, OutfitStandsPlusForkedJobDefOf.OutfitStandsPlus_JobReturnToStand, stand);
        Assert.Equal(new[] { "Apparel_CowboyHat" }, Worn(ada));
        Assert.Equal(new[] { "Apparel_Pants" }, Held(stand));
    }

    [Fact]
    public void SwapWait_UnpoweredStandUsesUnpoweredFactorAndScaledTicksAreTruncated()
    {
        Pawn ada = Colonist("Ada", DevelopmentalStage.Adult, "Apparel_Parka"), bo = Colonist("Bo", DevelopmentalStage.Adult, "Apparel_Parka");
        Building_OutfitStand unpowered = Stand(owner: ada, powered: false, held: "Apparel_Duster"), powered = Stand(owner: bo, held: "Apparel_Duster");
        // Set after the stands spawn but before the jobs, so the wait uses the factor in force
        // when each job starts.
        ModInstance.Settings.EquipSpeedFactorPowered = 33;
        ada.jobs.TryTakeOrderedJob(JobMaker.MakeJob(JobDefOf.UseOutfitStand, unpowered));
        bo.jobs.TryTakeOrderedJob(JobMaker.MakeJob(JobDefOf.UseOutfitStand, powered));
        // Duster and parka make 360 ticks: 100% unpowered, 33% powered is 118.8, cut to 118.
        Assert.Equal((360, 118), (Duration(ada), Duration(bo)));
    }

    [Fact]
    public void PolicySync_RunsAgainBeforeHaulingAndADeletedPolicyClearsTheChoiceButKeepsTheFilter()
    {
        ApparelPolicy cold = Current.Game.outfitDatabase.MakeNewOutfit("Cold");
        cold.filter.SetAllow(Def("Apparel_Parka"), true);
        Building_OutfitStand stand = Stand();
        var comp = stand.GetComp<OutfitStandsPlusForkedStandComp>();
        comp.TogglePolicy(cold);
        // Cold gains the duster after the stand has synced; one tick later the stand's filter
        // follows.
        cold.filter.SetAllow(Def("Apparel_Duster"), true);
        Find.TickManager.DoSingleTick();
        Assert.True(((IHaulDestination)stand).HaulDestinationEnabled);
        Assert.True(stand.StoreSettings.filter.Allows(Def("Apparel_Duster")));

        // The policy is removed straight from the database's list.
        Current.Game.outfitDatabase.AllOutfits.Remove(cold);
        Find.TickManager.DoSingleTick();
        Assert.True(((IHaulDestination)stand).HaulDestinationEnabled);
        // The next tick drops the deleted policy's id but leaves the filter as it was, so the hat,
        // never in Cold, is still refused.
        Assert.Empty(comp.SyncedApparelPolicyIds);
        Assert.False(stand.StoreSettings.filter.Allows(Def("Apparel_CowboyHat")));
    }

    [Fact]
    public void AutoUse_NoJobWhenNothingToMoveOrAGearJobIsQueued()
    {
        Pawn ada = Colonist("Ada");
        Building_OutfitStand stand = Stand(owner: ada);
        ada.drafter.Drafted = true;
        // The stand and Ada hold nothing to move, so undrafting starts no job.
        ada.drafter.Drafted = false;
        Assert.Null(ada.jobs.curJob);

        stand.AddApparel(Make<Apparel>("Apparel_Duster"));
        ada.jobs.jobQueue.EnqueueLast(JobMaker.MakeJob(JobDefOf.Wear, GenSpawn.Spawn(Make<Thing>("Apparel_CowboyHat"), new IntVec3(2, 0, 2), Find.CurrentMap)));
        // The stand now has a duster to swap, but the queued Wear job blocks the auto-use this
        // policy change would start.
        ada.outfits.CurrentApparelPolicy = Current.Game.outfitDatabase.MakeNewOutfit("Other");
        Assert.Null(ada.jobs.curJob);
    }

    [Fact]
    public void GroupGizmo_NoPawnStartedGivesTheNoneMessage()
    {
        Pawn ada = Colonist("Ada"), bo = Colonist("Bo");
        Stand(owner: ada);
        ada.health.Downed = true;
        Find.Selector.Select(ada);
        Find.Selector.Select(bo);
        // Downed Ada is the only pawn with a stand and Bo has none, so no one starts.
        Gizmo<OutfitStandsPlusForkedUseGroupCommand>(ada).ProcessInput(new Event());
        Assert.Equal(new[] { "No selected colonist can use an assigned stand." }, Messages.Shown);
        Assert.Null(ada.jobs.curJob);
    }

    [Fact]
    public void Mending_UnpoweredStandKeepsItsCounterAndResumesWhenPowered()
    {
        Building_OutfitStand stand = Stand("MendingKidOutfitStand", held: "Apparel_CowboyHat");
        Thing hat = stand.HeldItems.Single();
        hat.HitPoints = 50;
        var power = stand.GetComp<CompPowerTrader>();
        // Power is on for rare ticks 0 to 4 and 10 to 14; the counter reaches 5, holds through the
        // five unpowered ticks, and the tenth powered tick, rare 14, mends the hat to 51.
        for (int rare = 0; rare < 15; rare++)
        {
            power.PowerOn = rare < 5 || rare >= 10;
            stand.TickRare();
            Assert.Equal(rare < 14 ? 50 : 51, hat.HitPoints);
        }
    }
}
