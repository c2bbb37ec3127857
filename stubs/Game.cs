/*
 * Stand-in for a running game: the game with its apparel policies, one map, the tick manager
 * (rare ticks every 250 ticks), the selector, Find, and saving and loading a game to a file.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse.AI;

namespace Verse
{
    public class Map : IExposable
    {
        public List<Thing> things = new List<Thing>();
        public readonly ReservationManager reservationManager = new ReservationManager();
        public readonly ListerBuildings listerBuildings;
        private List<Thing> savedThings;

        public Map()
        {
            listerBuildings = new ListerBuildings(this);
        }

        /// <summary>Saves every spawned thing; loading spawns them again.</summary>
        public void ExposeData()
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                savedThings = things.ToList();
            }

            Scribe_Collections.Look(ref savedThings, "things", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                savedThings.ForEach(t => GenSpawn.Spawn(t, t.Position, this, true));
            }
        }
    }

    public class ListerBuildings
    {
        private readonly Map map;

        public ListerBuildings(Map map)
        {
            this.map = map;
        }

        public IEnumerable<T> AllBuildingsColonistOfClass<T>() where T : Building =>
            map.things.OfType<T>().Where(b => b.Faction == Faction.OfPlayer).ToList();
    }

    public class TickManager : IExposable
    {
        private int ticksGame;

        public int TicksGame => ticksGame;

        public void DoSingleTick()
        {
            ticksGame++;
            foreach (Thing thing in Find.CurrentMap.things.ToList())
            {
                // Things of the Long ticker type are never ticked in this stub, while the game
                // ticks them every 2000 ticks.
                if (thing.def.tickerType == TickerType.Normal)
                {
                    thing.Tick();
                }
                else if (thing.def.tickerType == TickerType.Rare && ticksGame % 250 == 0)
                {
                    thing.TickRare();
                }
            }
        }

        public void ExposeData() => Scribe_Values.Look(ref ticksGame, "ticksGame");
    }

    public class Selector
    {
        private readonly List<object> selected = new List<object>();

        public List<object> SelectedObjects => selected;

        public void Select(object obj) => selected.Add(obj);

        public void ClearSelection() => selected.Clear();
    }

    public class Game : IExposable
    {
        public OutfitDatabase outfitDatabase = new OutfitDatabase();
        public TickManager tickManager = new TickManager();
        public Map CurrentMap = new Map();
        public readonly Selector selector = new Selector();

        public void ExposeData()
        {
            Scribe_Deep.Look(ref tickManager, "tickManager");
            Scribe_Deep.Look(ref outfitDatabase, "outfitDatabase");
            Scribe_Deep.Look(ref CurrentMap, "map");
        }
    }

    public static class Current
    {
        public static Game Game;
    }

    public static class Find
    {
        public static Map CurrentMap => Current.Game?.CurrentMap;

        public static TickManager TickManager => Current.Game?.tickManager;

        public static Selector Selector => Current.Game.selector;

        public static WindowStack WindowStack { get; } = new WindowStack();
    }

    public static class GameDataSaveLoader
    {
        public static void SaveGame(string path) => Scribe.SaveFile(path, Current.Game);

        /// <summary>Replaces the running game with the one saved at path.</summary>
        public static void LoadGame(string path)
        {
            Current.Game = new Game();
            Scribe.LoadFile(path, Current.Game);
        }
    }
}

namespace RimWorld
{
    using Verse;

    public class ApparelPolicy : IExposable
    {
        public int id;
        public string label;
        public ThingFilter filter = new ThingFilter();

        public void ExposeData()
        {
            Scribe_Values.Look(ref id, "id");
            Scribe_Values.Look(ref label, "label");
            Scribe_Deep.Look(ref filter, "filter");
        }
    }

    public class OutfitDatabase : IExposable
    {
        private List<ApparelPolicy> outfits = new List<ApparelPolicy>();

        public OutfitDatabase()
        {
            ApparelPolicy anything = MakeNewOutfit("Anything");
            foreach (ThingDef def in DefDatabase<ThingDef>.AllDefs.Where(d => d.IsApparel))
            {
                anything.filter.SetAllow(def, true);
            }
        }

        public List<ApparelPolicy> AllOutfits => outfits;

        public ApparelPolicy DefaultOutfit() => outfits.FirstOrDefault();

        /// <summary>A new policy that allows nothing yet.</summary>
        public ApparelPolicy MakeNewOutfit(string label)
        {
            ApparelPolicy policy = new ApparelPolicy { id = outfits.Select(o => o.id + 1).DefaultIfEmpty(1).Max(), label = label };
            outfits.Add(policy);
            return policy;
        }

        public void ExposeData() => Scribe_Collections.Look(ref outfits, "outfits", LookMode.Deep);
    }
}
