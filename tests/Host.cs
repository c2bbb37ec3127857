// Starts the stand-in as the example does, with the add-on and a GearUpAndGo manifest active,
// and builds colonists and stands for the tests. The host's state is shared, so no test runs in
// parallel.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using OutfitStandsPlusForked;
using RimWorld;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OutfitStandsPlusForked.Tests;

public abstract class Host : IDisposable
{
    private static readonly string GearMod = Path.Combine(Path.GetTempPath(), "OutfitStandsPlusForkedTests", "GearUpAndGo");

    static Host()
    {
        Directory.CreateDirectory(Path.Combine(GearMod, "About"));
        File.WriteAllText(Path.Combine(GearMod, "About", "About.xml"),
            "<ModMetaData><name>Gear Up And Go</name><packageId>jungooji.GearUpAndGo</packageId></ModMetaData>");
        // The removal runs in a static constructor, once a process, so the first start has it on
        // and the test of that job reads what it left.
        string folder = NewFolder();
        Directory.CreateDirectory(folder);
        OutfitStandsPlusForkedModSettings.RemoveMechanizedStands = true;
        OutfitStandsPlusForkedModSettings.RemoveInteractionCells = true;
        Scribe.SaveFile(Path.Combine(folder, "Mod_welrinex.OutfitStandsPlusForked_OutfitStandsPlusForkedMod.xml"), new OutfitStandsPlusForkedModSettings());
        Start(folder);
        ThingDef mechanized = Def("OutfitStandsPlus_MechanizedOutfitStand");
        var menu = DefDatabase<DesignationCategoryDef>.GetNamed("Furniture").AllResolvedDesignators;
        RemovalAtFirstStart = string.Join(" ", mechanized.BaseMarketValue, mechanized.tradeability, menu.Contains(mechanized),
            menu.Contains(Def("OutfitStandsPlus_MendingOutfitStand")),
            DefDatabase<ResearchProjectDef>.GetNamedSilentFail("OutfitStandsPlus_MechanizedOutfitStandsResearch") != null,
            DefDatabase<ResearchProjectDef>.GetNamedSilentFail("OutfitStandsPlus_MendingOutfitStandsResearch") != null,
            DefDatabase<ThingDef>.AllDefs.Count(d => d.defName.EndsWith("OutfitStand") && d.hasInteractionCell));
    }

    /// <summary>Market value, tradeability, both stands in the build menu, both research projects and stands with an interaction cell, after the first start.</summary>
    protected static readonly string RemovalAtFirstStart;

    protected Host() => Start(NewFolder());

    protected static string NewFolder() => Path.Combine(Path.GetTempPath(), "OutfitStandsPlusForkedTests", Guid.NewGuid().ToString("N"));

    protected static OutfitStandsPlusForkedMod ModInstance => LoadedModManager.GetMod<OutfitStandsPlusForkedMod>();

    /// <summary>A new start with settings read from folder, and a new game with one map.</summary>
    protected static void Start(string folder)
    {
        OutfitStandsPlusForkedModSettings.RemoveMechanizedStands = false;
        OutfitStandsPlusForkedModSettings.RemoveMendingStands = false;
        OutfitStandsPlusForkedModSettings.RemoveInteractionCells = false;
        Log.Lines.Clear();
        Messages.Shown.Clear();
        LoadedModManager.LoadAllPlayData(folder, LoadedModManager.RunningProgramModFolder(), GearMod);
        Current.Game = new Game();
        foreach (Window window in Find.WindowStack.Windows.ToList())
        {
            Find.WindowStack.TryRemove(window);
        }
    }

    public void Dispose() => Assert.DoesNotContain(Log.Lines, l => l.Contains("Translation key is missing") || l.StartsWith("Error"));

    protected static ThingDef Def(string defName) => DefDatabase<ThingDef>.GetNamed(defName);

    protected static T Make<T>(string defName) where T : Thing => (T)ThingMaker.MakeThing(Def(defName));

    protected static Pawn Colonist(string name, DevelopmentalStage stage = DevelopmentalStage.Adult, params string[] worn)
    {
        Pawn pawn = PawnGenerator.GeneratePawn(name, stage);
        foreach (string apparel in worn)
        {
            pawn.apparel.Wear(Make<Apparel>(apparel));
        }

        return (Pawn)GenSpawn.Spawn(pawn, new IntVec3(1, 0, 1), Find.CurrentMap);
    }

    protected static Building_OutfitStand Stand(string kind = "MechanizedOutfitStand", Pawn owner = null, bool powered = true, params string[] held)
    {
        var stand = (Building_OutfitStand)ThingMaker.MakeThing(Def("OutfitStandsPlus_" + kind), Def("WoodLog"));
        stand.SetFaction(Faction.OfPlayer);
        foreach (string item in held)
        {
            Thing thing = ThingMaker.MakeThing(Def(item));
            Assert.True(thing is Apparel apparel ? stand.AddApparel(apparel) : stand.TryAddHeldWeapon(thing));
        }

        stand.GetComp<CompPowerTrader>().PowerOn = powered;
        GenSpawn.Spawn(stand, new IntVec3(5, 0, 5), Find.CurrentMap);
        if (owner != null)
        {
            stand.GetComp<CompAssignableToPawn>().TryAssignPawn(owner);
        }

        return stand;
    }

    protected static void TickUntilIdle(Pawn pawn)
    {
        for (int i = 0; i < 10000 && pawn.jobs.curJob != null; i++)
        {
            Find.TickManager.DoSingleTick();
        }
    }

    /// <summary>The wait the game's use-stand driver set for the pawn's current job.</summary>
    protected static object Duration(Pawn pawn) =>
        typeof(JobDriver_UseOutfitStand).GetField("duration", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(pawn.jobs.curDriver);

    protected static void Frame() => Find.WindowStack.WindowStackOnGUI();

    protected static T Gizmo<T>(Thing thing, string label = null) where T : Command =>
        ((ThingWithComps)thing).GetGizmos().OfType<T>().Single(c => label == null || c.Label == label);

    protected static string[] Worn(Pawn pawn) => pawn.apparel.WornApparel.Select(a => a.def.defName).OrderBy(n => n).ToArray();

    protected static string[] Held(Building_OutfitStand stand) => stand.HeldItems.Select(a => a.def.defName).OrderBy(n => n).ToArray();
}
