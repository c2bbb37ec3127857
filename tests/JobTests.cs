// One test a job of ../shared/JOBS.md, each run from its start as a player or the game runs it.
using System.IO;
using System.Linq;
using HarmonyLib;
using OutfitStandsPlusForked.Commands;
using OutfitStandsPlusForked.DefOfs;
using OutfitStandsPlusForked.Things;
using OutfitStandsPlusForked.ThingComps;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;
using Xunit;

namespace OutfitStandsPlusForked.Tests;

/// <summary>
/// Each test gets a new start and game from the Host constructor, and Host's Dispose fails it if
/// the log gained an error or missing-translation line, so every test here also checks that its
/// path logs neither.
/// </summary>
public class JobTests : Host
{
    [Fact]
    public void Load_AppliesPatchesFillsDefOfAndAttachesComps()
    {
        // Start cleared the log, so this covers only the lines that start wrote, and it rejects
        // warnings as well as the errors Dispose already rejects.
        Assert.DoesNotContain(Log.Lines, l => l.StartsWith("Warning") || l.StartsWith("Error"));
        // Counts patched methods whose patch info lists this Harmony id as an owner, so adding or
        // removing a patch must change the 7.
        Assert.Equal(7, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains("welrinex.OutfitStandsPlusForked")));
        Assert.NotNull(ModInstance.Settings);
        // Assert.Same proves the DefOf field holds the very def from the database, not an equal
        // one.
        Assert.Same(DefDatabase<JobDef>.GetNamed("OutfitStandsPlus_JobReturnToStand"), OutfitStandsPlusForkedJobDefOf.OutfitStandsPlus_JobReturnToStand);
        // All four stand kinds, adult and kid, mechanized and mending, must carry the same four
        // comps.
        foreach (string kind in new[] { "MechanizedOutfitStand", "MendingOutfitStand", "MechanizedKidOutfitStand", "MendingKidOutfitStand" })
        {
            Building_OutfitStand stand = Stand(kind);
            Assert.NotNull(stand.GetComp<CompPowerTrader>());
            Assert.NotNull(stand.GetComp<OutfitStandsPlusForkedMainComp>());
            Assert.NotNull(stand.GetComp<OutfitStandsPlusForkedStandComp>());
            Assert.NotNull(stand.GetComp<CompAssignableToPawn_OutfitStandsPlusForkedBase>());
        }

        // Colonists also get a comp; it holds the per-pawn mode that later tests read as
        // CurrentOutfitStandJobDef.
        Assert.NotNull(Colonist("Ada").GetComp<OutfitStandsPlusForkedUseCommandsComp>());
    }

    [Fact]
    public void SettingsWindow_TypedValuesAreSavedOnCloseAndReadAtNextStart()
    {
        // A new folder with no settings file, so the window opens on defaults and the second Start
        // can read only what this window saved.
        string folder = NewFolder();
        Start(folder);
        var window = new Dialog_ModSettings(ModInstance);
        Find.WindowStack.Add(window);
        Frame();
        Assert.Contains("Label: Outfit Stands Plus Forked", Widgets.Shown);
        Assert.Contains("Label: Rare ticks per mend", Widgets.Shown);
        Assert.Contains("Checkbox: Remove mending stands = False", Widgets.Shown);
        // Fields are addressed by draw order: 0 is rare ticks per mend, 1 the powered speed factor
        // and 2 the unpowered one, matching the tuple checked at the end.
        Widgets.TypeInto(0, "7");
        // The stored value is expected to stay 25, the powered default, after -5 is typed.
        Widgets.TypeInto(1, "-5");
        Widgets.TypeInto(2, "50");
        Widgets.Click("Remove mending stands");
        // A second frame lets the window act on the typed text and the click before Close.
        Frame();
        // Closing is what saves; the test never calls a save itself.
        window.Close();

        // Start sets the three static removal flags to false before loading, so the True read
        // afterwards can only come from the file.
        Start(folder);
        OutfitStandsPlusForkedModSettings settings = ModInstance.Settings;
        Assert.Equal((7, 25, 50), (settings.RareTicksPerMend, settings.EquipSpeedFactorPowered, settings.EquipSpeedFactorUnpowered));
        Assert.True(OutfitStandsPlusForkedModSettings.RemoveMendingStands);
    }

    [Fact]
    public void RemovalAtStart_HidesFlaggedStandsAndResearchAndDropsInteractionCells()
    {
        // The string from the first start reads: mechanized stand worth 0, untradeable and out of
        // the Furniture menu, mending stand still in it, mechanized research gone, mending
        // research kept, and no stand def left with an interaction cell.
        Assert.Equal("0 None False True False True 0", RemovalAtFirstStart);
        // This test's own start ran with every flag off, so the interaction cell is back and the
        // removal does not carry into later starts.
        Assert.True(Def("OutfitStandsPlus_MechanizedOutfitStand").hasInteractionCell);
    }

    [Fact]
    public void Assigning_OffersMatchingStagesAndKeepsOnePawnPerStandAndStandPerPawn()
    {
        Pawn ada = Colonist("Ada"), bo = Colonist("Bo"), kid = Colonist("Kit", DevelopmentalStage.Child);
        Building_OutfitStand first = Stand(), second = Stand(), kidStand = Stand("MechanizedKidOutfitStand");
        // The owner list shows Ada and Bo but not the child Kit, as this is an adult stand.
        Gizmo<Command_Action>(first, "Set owner").ProcessInput(new Event());
        Frame();
        Assert.Equal(new[] { "Button: Ada", "Button: Bo" }, Widgets.Shown);
        Widgets.Click("Ada");
        Frame();
        Assert.Equal(new[] { ada }, first.GetComp<CompAssignableToPawn>().AssignedPawns);

        // Giving Ada a second stand takes her off the first, so a pawn owns at most one stand.
        second.GetComp<CompAssignableToPawn>().TryAssignPawn(ada);
        Assert.Empty(first.GetComp<CompAssignableToPawn>().AssignedPawns);
        // Bo replaces Ada rather than joining her, so a stand has at most one owner.
        second.GetComp<CompAssignableToPawn>().TryAssignPawn(bo);
        Assert.Equal(new[] { bo }, second.GetComp<CompAssignableToPawn>().AssignedPawns);
        Assert.Equal(new[] { kid }, kidStand.GetComp<CompAssignableToPawn>().AssigningCandidates);
    }

    [Fact]
    public void Rename_OkStoresTrimmedNameAndClearRemovesIt()
    {
        Building_OutfitStand stand = Stand();
        Find.Selector.Select(stand);
        Gizmo<Command_Action>(stand, "Rename stand").ProcessInput(new Event());
        Frame();
        // Spaces are typed around the name to check that OK stores it trimmed.
        Widgets.TypeInto(0, " Armory ");
        Widgets.Click("OK");
        Frame();
        Assert.Empty(Find.WindowStack.Windows);
        Assert.Contains("Name: Armory", stand.GetInspectString());

        Gizmo<Command_Action>(stand, "Rename stand").ProcessInput(new Event());
        Frame();
        // Clear drops the custom name, so the inspect text loses its Name line entirely.
        Widgets.Click("Clear");
        Frame();
        Assert.DoesNotContain("Name:", stand.GetInspectString());

        // With a pawn assigned, OK on the untouched field keeps the custom name.
        var standComp = stand.GetComp<OutfitStandsPlusForkedStandComp>();
        standComp.SetCustomName("Armory");
        Pawn ada = Colonist("Ada");
        stand.GetComp<CompAssignableToPawn>().TryAssignPawn(ada);
        Gizmo<Command_Action>(stand, "Rename stand").ProcessInput(new Event());
        Frame();
        Widgets.Click("OK");
        Frame();
        // DisplayName is read after unassigning, showing Armory is the stored name and not one
        // derived from the owner, which would read Ada's stand.
        stand.GetComp<CompAssignableToPawn>().TryUnassignPawn(ada);
        Assert.Equal("Armory", standComp.DisplayName);
    }

    [Fact]
    public void PolicyMenu_StandAllowsUnionOfChosenPoliciesAndClearEmptiesChoice()
    {
        OutfitDatabase db = Current.Game.outfitDatabase;
        // Each new policy allows one apparel def, so the union is easy to read off the stand's
        // filter.
        db.MakeNewOutfit("Cold").filter.SetAllow(Def("Apparel_Parka"), true);
        db.MakeNewOutfit("Dust").filter.SetAllow(Def("Apparel_Duster"), true);
        Building_OutfitStand stand = Stand();
        var policyCommand = Gizmo<Command_Action>(stand, "Sync apparel policies");
        policyCommand.ProcessInput(new Event());
        Frame();
        // Every policy is listed, the game's default Anything first, all unchecked.
        Assert.Equal(new[] { "Button: [ ] Anything", "Button: [ ] Cold", "Button: [ ] Dust" }, Widgets.Shown);
        Widgets.Click("[ ] Cold");
        Frame();
        policyCommand.ProcessInput(new Event());
        Widgets.Click("[ ] Dust");
        Frame();
        // Over all apparel defs the filter must allow exactly the parka and the duster, the union
        // of Cold and Dust, since Anything was never chosen.
        Assert.Equal(new[] { "Apparel_Duster", "Apparel_Parka" },
            DefDatabase<ThingDef>.AllDefs.Where(d => d.IsApparel && stand.StoreSettings.filter.Allows(d)).Select(d => d.defName).OrderBy(n => n));

        policyCommand.ProcessInput(new Event());
        Frame();
        // A chosen policy shows as [x] when the menu opens again.
        Assert.Contains("Button: [x] Cold", Widgets.Shown);
        Widgets.Click("Clear apparel policy sync");
        Frame();
        Assert.Empty(stand.GetComp<OutfitStandsPlusForkedStandComp>().SyncedApparelPolicyIds);
    }

    [Fact]
    public void AllowAddingToggle_OffMakesStandNoHaulDestination()
    {
        Building_OutfitStand stand = Stand();
        var toggle = Gizmo<Command_Toggle>(stand, "Allow adding items");
        // Each input flips the toggle, so the second one must turn the haul destination back on.
        toggle.ProcessInput(new Event());
        Assert.False(((IHaulDestination)stand).HaulDestinationEnabled);
        toggle.ProcessInput(new Event());
        Assert.True(((IHaulDestination)stand).HaulDestinationEnabled);
    }

    [Fact]
    public void Swap_DressesFromStandStoresClashingPiecesAndScalesWait()
    {
        Pawn ada = Colonist("Ada", DevelopmentalStage.Adult, "Apparel_Parka", "Apparel_Pants");
        Building_OutfitStand stand = Stand(owner: ada, held: new[] { "Apparel_Duster", "Apparel_CowboyHat", "Gun_Revolver" });
        ada.jobs.TryTakeOrderedJob(JobMaker.MakeJob(JobDefOf.UseOutfitStand, stand));
        // Duster 3 s, hat 1 s and parka 3 s make 420 ticks; powered, 25% of that.
        Assert.Equal(105, Duration(ada));
        TickUntilIdle(ada);

        // The pants stay on because nothing on the stand clashes with them; the parka clashes with
        // the duster and is stored in its place.
        Assert.Equal(new[] { "Apparel_CowboyHat", "Apparel_Duster", "Apparel_Pants" }, Worn(ada));
        Assert.Equal(new[] { "Apparel_Parka" }, Held(stand));
        // The stand's revolver ends in Ada's hands, as she held no weapon.
        Assert.Equal("Gun_Revolver", ada.equipment.Primary.def.defName);
        // A swap flips the pawn's mode to the return job, which the policy change in
        // AutoUse_UndraftOrPolicyChangeSendsAssignedPawnToStand depends on.
        Assert.Same(OutfitStandsPlusForkedJobDefOf.OutfitStandsPlus_JobReturnToStand, ada.GetComp<OutfitStandsPlusForkedUseCommandsComp>().CurrentOutfitStandJobDef);
    }

    [Fact]
    public void Return_StoresWornGearTakesBackClashingPiecesAndWeapon()
    {
        Pawn ada = Colonist("Ada", DevelopmentalStage.Adult, "Apparel_Duster", "Apparel_CowboyHat");
        ada.equipment.AddEquipment(Make<ThingWithComps>("Gun_Revolver"));
        Building_OutfitStand stand = Stand(owner: ada, held: "Apparel_Parka");
        ada.jobs.TryTakeOrderedJob(JobMaker.MakeJob(OutfitStandsPlusForkedJobDefOf.OutfitStandsPlus_JobReturnToStand, stand));
        // Counting every tick until the job ends pins the whole job, not only the wait, to 105
        // ticks.
        int ticks = 0;
        for (; ada.jobs.curJob != null; ticks++)
        {
            Find.TickManager.DoSingleTick();
        }

        // Duster 3 s, hat 1 s and parka 3 s make 420 ticks; powered, 25% of that.
        Assert.Equal(105, ticks);
        // The stand's parka clashes with the worn duster, so it comes back to Ada while the duster
        // and hat go onto the stand.
        Assert.Equal(new[] { "Apparel_Parka" }, Worn(ada));
        Assert.Equal(new[] { "Apparel_CowboyHat", "Apparel_Duster", "Gun_Revolver" }, Held(stand));
        // The stand held no weapon, so her revolver is stored and she ends unarmed.
        Assert.Null(ada.equipment.Primary);
        // A return flips the mode back to the swap job.
        Assert.Same(JobDefOf.UseOutfitStand, ada.GetComp<OutfitStandsPlusForkedUseCommandsComp>().CurrentOutfitStandJobDef);
    }

    [Fact]
    public void FloatMenu_ReturnOptionFollowsFirstAndGivesForcedReturnJob()
    {
        Pawn ada = Colonist("Ada", DevelopmentalStage.Adult, "Apparel_Parka");
        Building_OutfitStand stand = Stand(owner: ada);
        var options = stand.GetFloatMenuOptions(ada).ToList();
        // The return option comes second and names the stand by its owner-derived name.
        Assert.Equal(new[] { "Swap outfit", "Return gear to Ada's stand" }, options.Select(o => o.Label));
        options[1].Chosen();
        Assert.Same(OutfitStandsPlusForkedJobDefOf.OutfitStandsPlus_JobReturnToStand, ada.jobs.curJob.def);
        Assert.True(ada.jobs.curJob.playerForced);
    }

    [Fact]
    public void InspectText_HasNameAndOwnerLines()
    {
        // Carriage returns are stripped so either line ending passes; without an owner there is no
        // Name line.
        Assert.Equal("0 apparel held\nOwner: Nobody", Stand().GetInspectString().Replace("\r", ""));
        Assert.Equal("0 apparel held\nName: Ada's stand\nOwner: Ada", Stand(owner: Colonist("Ada")).GetInspectString().Replace("\r", ""));
    }

    [Fact]
    public void UseGizmo_FollowsModeStartsForcedJobAndRejectsDownedPawn()
    {
        Pawn ada = Colonist("Ada", DevelopmentalStage.Adult, "Apparel_Parka");
        Building_OutfitStand stand = Stand(owner: ada);
        Find.Selector.Select(ada);
        var use = Gizmo<OutfitStandsPlusForkedUseCommand>(ada);
        Assert.Equal("Swap outfit at Ada's stand", use.Label);
        // The last right-click option switches to return mode, and the label follows at once.
        use.RightClickFloatMenuOptions.Last().Chosen();
        Assert.Equal("Return gear to Ada's stand", use.Label);
        use.ProcessInput(new Event());
        Assert.Same(OutfitStandsPlusForkedJobDefOf.OutfitStandsPlus_JobReturnToStand, ada.jobs.curJob.def);
        Assert.True(ada.jobs.curJob.playerForced);

        // The return finishes first, so the downed check starts with no job left over.
        TickUntilIdle(ada);
        ada.health.Downed = true;
        use.ProcessInput(new Event());
        Assert.Null(ada.jobs.curJob);
        Assert.Equal(new[] { "Ada is incapacitated." }, Messages.Shown);
    }

    [Fact]
    public void GroupGizmo_SendsAssignedPawnsAndReportsSkipped()
    {
        Pawn ada = Colonist("Ada", DevelopmentalStage.Adult, "Apparel_Parka"), bo = Colonist("Bo");
        Stand(owner: ada);
        Find.Selector.Select(ada);
        Find.Selector.Select(bo);
        // Bo has no assigned stand and gets no command at all, not even the group one.
        Assert.Empty(bo.GetGizmos().OfType<Command>());
        var group = Gizmo<OutfitStandsPlusForkedUseGroupCommand>(ada);
        group.RightClickFloatMenuOptions.Last().Chosen();
        group.ProcessInput(new Event());
        Assert.Same(OutfitStandsPlusForkedJobDefOf.OutfitStandsPlus_JobReturnToStand, ada.jobs.curJob.def);
        Assert.Null(bo.jobs.curJob);
        // One selected pawn started and one was skipped, and the message gives both counts.
        Assert.Equal(new[] { "1 colonists went to their stands; 1 were skipped." }, Messages.Shown);
    }

    [Fact]
    public void AutoUse_UndraftOrPolicyChangeSendsAssignedPawnToStand()
    {
        Pawn ada = Colonist("Ada", DevelopmentalStage.Adult, "Apparel_Pants");
        Building_OutfitStand stand = Stand(owner: ada, held: "Apparel_Duster");
        ada.drafter.Drafted = true;
        Assert.Null(ada.jobs.curJob);
        ada.drafter.Drafted = false;
        // Undrafting starts a swap because the stand holds a duster Ada can wear.
        Assert.Same(JobDefOf.UseOutfitStand, ada.jobs.curJob.def);

        TickUntilIdle(ada);
        ApparelPolicy none = Current.Game.outfitDatabase.MakeNewOutfit("Nothing");
        // Setting a new policy counts as a change; after the earlier swap her mode is return, so a
        // return job starts.
        ada.outfits.CurrentApparelPolicy = none;
        Assert.Same(OutfitStandsPlusForkedJobDefOf.OutfitStandsPlus_JobReturnToStand, ada.jobs.curJob.def);
    }

    [Fact]
    public void Mending_PoweredStandMendsMostDamagedItemEveryInterval()
    {
        // Default settings give 10 rare ticks per mend, the value the restore test lists.
        Building_OutfitStand stand = Stand("MendingOutfitStand", held: new[] { "Apparel_Parka", "Apparel_CowboyHat" });
        Thing parka = stand.HeldItems.First(), hat = stand.HeldItems.Last();
        parka.HitPoints = 60;
        hat.HitPoints = 50;
        // In RimWorld a rare tick comes every 250 ticks, so 2500 ticks are 10 rare ticks, exactly
        // one mend interval.
        for (int i = 0; i < 250 * 10; i++)
        {
            Find.TickManager.DoSingleTick();
        }

        // Only the most damaged item is mended, by one hit point: the hat goes from 50 to 51 and
        // the parka stays at 60.
        Assert.Equal((60, 51), (parka.HitPoints, hat.HitPoints));
    }

    [Fact]
    public void MinifiedStand_EmptyCrateShowsInvalidTextAndDeconstructingDropsHeldItems()
    {
        // Two empty crates are spawned so the check below shows the warning is logged once, not
        // once per crate.
        for (int i = 0; i < 2; i++)
        {
            Thing empty = GenSpawn.Spawn(Make<Thing>("OutfitStandsPlus_MinifiedOutfitStand"), new IntVec3(2, 0, 2), Find.CurrentMap);
            Assert.Equal("empty outfit stand crate", empty.LabelNoCount);
            Assert.Equal("This crate holds no outfit stand.", empty.GetInspectString());
        }

        Assert.Single(Log.Lines, l => l.Contains("spawned without an inner stand"));

        Building_OutfitStand stand = Stand(held: new[] { "Apparel_Parka", "Gun_Revolver" });
        // The stand is despawned before MakeMinified packs it into a crate.
        stand.DeSpawn();
        Thing crate = GenSpawn.Spawn(stand.MakeMinified(), new IntVec3(3, 0, 3), Find.CurrentMap);
        crate.Destroy(DestroyMode.Deconstruct);
        Assert.Empty(stand.HeldItems);
        // Only apparel and guns are picked from the map's things, so both held items must lie
        // there after deconstruction.
        Assert.Equal(new[] { "Apparel_Parka", "Gun_Revolver" }, Find.CurrentMap.things.Select(t => t.def.defName).Where(n => n.StartsWith("Apparel") || n.StartsWith("Gun")).OrderBy(n => n));
    }

    [Fact]
    public void GearAddOnActive_QueuedWearDuringSwapIsLoggedOnceAndSwapGoesOn()
    {
        Pawn ada = Colonist("Ada", DevelopmentalStage.Adult, "Apparel_Parka");
        Building_OutfitStand stand = Stand(owner: ada, held: "Apparel_Duster");
        Thing hat = GenSpawn.Spawn(Make<Thing>("Apparel_CowboyHat"), new IntVec3(2, 0, 2), Find.CurrentMap);
        ada.jobs.TryTakeOrderedJob(JobMaker.MakeJob(JobDefOf.UseOutfitStand, stand));
        // The Wear job is queued behind the swap that has already begun.
        ada.jobs.jobQueue.EnqueueLast(JobMaker.MakeJob(JobDefOf.Wear, hat));
        TickUntilIdle(ada);
        Assert.Single(Log.Lines, l => l.Contains("Detected external gear flow"));
        // Both the duster and the queued hat end up worn, so the swap is not cut short.
        Assert.Equal(new[] { "Apparel_CowboyHat", "Apparel_Duster" }, Worn(ada));
    }

    [Fact]
    public void SaveAndLoad_KeepsStandAndPawnState()
    {
        Pawn ada = Colonist("Ada");
        // Spawned unpowered, then powered before the two rare ticks.
        Building_OutfitStand stand = Stand("MendingOutfitStand", powered: false);
        var standComp = stand.GetComp<OutfitStandsPlusForkedStandComp>();
        standComp.SetCustomName("Armory");
        standComp.TogglePolicy(Current.Game.outfitDatabase.DefaultOutfit());
        stand.GetComp<OutfitStandsPlusForkedMainComp>().AllowAddingItems = false;
        stand.GetComp<CompPowerTrader>().PowerOn = true;
        // Two powered rare ticks, short of the 10 for a mend, leave the mend counter at 2, the
        // value the saved file must hold.
        stand.TickRare();
        stand.TickRare();
        ada.GetComp<OutfitStandsPlusForkedUseCommandsComp>().CurrentOutfitStandJobDef = OutfitStandsPlusForkedJobDefOf.OutfitStandsPlus_JobReturnToStand;
        // Path.Combine with one argument returns it unchanged; the save goes to a unique file.
        string path = Path.Combine(NewFolder() + ".xml");
        GameDataSaveLoader.SaveGame(path);
        GameDataSaveLoader.LoadGame(path);

        var loadedStand = Find.CurrentMap.listerBuildings.AllBuildingsColonistOfClass<MendingOutfitStand>().Single();
        Pawn loadedAda = Find.CurrentMap.things.OfType<Pawn>().Single();
        Assert.Equal("Armory", loadedStand.GetComp<OutfitStandsPlusForkedStandComp>().DisplayName);
        // The default policy's id is expected to be 1.
        Assert.Equal(new[] { 1 }, loadedStand.GetComp<OutfitStandsPlusForkedStandComp>().SyncedApparelPolicyIds);
        Assert.False(loadedStand.GetComp<OutfitStandsPlusForkedMainComp>().AllowAddingItems);
        // The tag name has no zero in it, so Replace changes only the value, giving a counter of
        // 2.
        Assert.Contains("<OutfitStandsPlusMendTickCounter>0</OutfitStandsPlusMendTickCounter>".Replace("0", "2"), File.ReadAllText(path));
        Assert.Same(OutfitStandsPlusForkedJobDefOf.OutfitStandsPlus_JobReturnToStand, loadedAda.GetComp<OutfitStandsPlusForkedUseCommandsComp>().CurrentOutfitStandJobDef);
    }
}
