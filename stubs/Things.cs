/*
 * Stand-in for the game's things: cells, things with comps, buildings, apparel, the minified crate,
 * the power comp, spawning and dropping, textures and graphics. Nothing is drawn; printing only
 * asks the graphic, as a map section does when it is rebuilt after a spawn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public struct IntVec3
    {
        public int x, y, z;

        public IntVec3(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);

        public override string ToString() => "(" + x + ", " + y + ", " + z + ")";
    }

    public struct Rot4
    {
        public static Rot4 North => default;
    }

    public enum DestroyMode
    {
        Vanish,
        KillFinalize,
        Deconstruct
    }

    public enum ThingPlaceMode
    {
        Direct,
        Near
    }

    public class SectionLayer
    {
    }

    public class Graphic
    {
        public Texture2D texture;

        public virtual void Print(SectionLayer layer, Thing thing, float extraRotation)
        {
        }

        public virtual void Draw(Vector3 loc, Rot4 rot, Thing thing, float extraRotation = 0f)
        {
        }
    }

    public class Graphic_Single : Graphic
    {
    }

    public static class ContentFinder<T> where T : class
    {
        /// <summary>The game's own textures that the add-on names.</summary>
        private static readonly string[] GameTextures =
        {
            "UI/Commands/SwapOutfits", "UI/Buttons/Rename", "UI/Designators/ForbidOff",
            "Things/Item/Minified/Crate", "Things/Item/Minified/CrateFront"
        };

        /// <summary>Finds a texture among the game's or in a running mod's Textures/ folder.</summary>
        public static T Get(string itemPath, bool reportFailure = true)
        {
            if (typeof(T) == typeof(Texture2D) && (GameTextures.Contains(itemPath) ||
                LoadedModManager.RunningMods.Any(m => File.Exists(Path.Combine(m.RootDir, "Textures", itemPath + ".png")))))
            {
                // This stub builds a new texture object on every call, while the game returns its
                // one loaded texture for the path.
                return new Texture2D(itemPath) as T;
            }

            if (reportFailure)
            {
                Log.Error("Could not load " + typeof(T).Name + " at " + itemPath);
            }

            return null;
        }
    }

    public class Faction
    {
        public static Faction OfPlayer { get; } = new Faction();
    }

    public class Thing : IExposable, ILoadReferenceable
    {
        private static int nextId = 1;

        public ThingDef def;
        public int thingIDNumber = nextId++;
        public int HitPoints;
        public bool Destroyed;
        public IntVec3 Position;
        public Rot4 Rotation;
        public List<string> questTags = new List<string>();
        private ThingDef stuff;
        private Faction faction;
        private Map map;

        public ThingDef Stuff => stuff;

        public Faction Faction => faction;

        public Map Map => map;

        public bool Spawned => map != null;

        public IntVec3 PositionHeld => Position;

        public IntVec3 InteractionCell => def.hasInteractionCell ? Position + def.interactionCellOffset : Position;

        public int MaxHitPoints => (int)this.GetStatValue(StatDefOf.MaxHitPoints);

        public virtual string LabelNoCount => stuff == null ? def.label : stuff.label + " " + def.label;

        public virtual string Label => LabelNoCount;

        public string LabelCap => Label.CapitalizeFirst();

        public virtual string LabelShort => LabelNoCount;

        public Graphic DefaultGraphic => def.graphic;

        public virtual Graphic Graphic => DefaultGraphic;

        public void SetStuffDirect(ThingDef newStuff) => stuff = newStuff;

        public void SetFaction(Faction newFaction) => faction = newFaction;

        public virtual void PostMake()
        {
            HitPoints = MaxHitPoints;
        }

        public virtual void SpawnSetup(Map newMap, bool respawningAfterLoad)
        {
            map = newMap;
            map.things.Add(this);
        }

        public virtual void DeSpawn()
        {
            map.things.Remove(this);
            map = null;
        }

        /// <summary>
        /// This stub destroys even a thing that is already destroyed, and does so silently; the
        /// game reports an error in that case.
        /// </summary>
        public virtual void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            if (Spawned)
            {
                DeSpawn();
            }

            Destroyed = true;
        }

        public virtual void Tick()
        {
        }

        public virtual void TickRare()
        {
        }

        public virtual string GetInspectString() => "";

        public virtual void Print(SectionLayer layer)
        {
            Graphic.Print(layer, this, 0f);
        }

        protected virtual void DrawAt(Vector3 drawLoc, bool flip = false)
        {
            Graphic.Draw(drawLoc, Rotation, this);
        }

        public virtual IEnumerable<Gizmo> GetGizmos() => Enumerable.Empty<Gizmo>();

        public virtual IEnumerable<FloatMenuOption> GetFloatMenuOptions(Pawn selPawn) => Enumerable.Empty<FloatMenuOption>();

        public string GetUniqueLoadID() => "Thing_" + def.defName + thingIDNumber;

        public virtual void ExposeData()
        {
            bool ofPlayer = faction == Faction.OfPlayer;
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref thingIDNumber, "id");
            Scribe_Values.Look(ref HitPoints, "health");
            // This stub leaves Rotation out of the save, so it loads as the default; the game
            // saves it as "rot".
            Scribe_Values.Look(ref Position, "pos");
            Scribe_Defs.Look(ref stuff, "stuff");
            // The faction is kept only as a player-or-not flag, so any other faction loads back as
            // null; the game saves the faction as a reference.
            Scribe_Values.Look(ref ofPlayer, "ofPlayer");
            faction = ofPlayer ? Faction.OfPlayer : null;
        }

        public override string ToString() => GetUniqueLoadID();
    }

    public class ThingComp
    {
        public ThingWithComps parent;
        public CompProperties props;

        public virtual void Initialize(CompProperties properties)
        {
            props = properties;
        }

        public virtual void PostExposeData()
        {
        }

        public virtual void PostSpawnSetup(bool respawningAfterLoad)
        {
        }

        public virtual IEnumerable<Gizmo> CompGetGizmosExtra() => Enumerable.Empty<Gizmo>();
    }

    public class ThingWithComps : Thing
    {
        private List<ThingComp> comps = new List<ThingComp>();

        public List<ThingComp> AllComps => comps;

        public T GetComp<T>() where T : ThingComp => comps.OfType<T>().FirstOrDefault();

        public void InitializeComps()
        {
            comps = def.comps.Select(p =>
            {
                ThingComp comp = (ThingComp)Activator.CreateInstance(p.compClass);
                comp.parent = this;
                comp.Initialize(p);
                return comp;
            }).ToList();
        }

        public override void PostMake()
        {
            InitializeComps();
            base.PostMake();
        }

        public override void SpawnSetup(Map newMap, bool respawningAfterLoad)
        {
            base.SpawnSetup(newMap, respawningAfterLoad);
            comps.ForEach(c => c.PostSpawnSetup(respawningAfterLoad));
        }

        public override IEnumerable<Gizmo> GetGizmos() => base.GetGizmos().Concat(comps.SelectMany(c => c.CompGetGizmosExtra()));

        public override void ExposeData()
        {
            base.ExposeData();
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                InitializeComps();
            }

            comps.ForEach(c => c.PostExposeData());
        }
    }

    public class Building : ThingWithComps
    {
    }

    public class MinifiedThing : ThingWithComps
    {
        private Thing innerThing;

        public Thing InnerThing
        {
            get => innerThing;
            set => innerThing = value;
        }

        public override string LabelNoCount => InnerThing.LabelNoCount;

        public override Graphic Graphic => InnerThing.Graphic;

        protected virtual Graphic LoadCrateFrontGraphic() =>
            new Graphic { texture = ContentFinder<Texture2D>.Get("Things/Item/Minified/CrateFront") };

        public override void Print(SectionLayer layer)
        {
            LoadCrateFrontGraphic().Print(layer, this, 0f);
            Graphic.Print(layer, this, 0f);
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Deep.Look(ref innerThing, "innerThing");
        }
    }

    public static class ThingMaker
    {
        public static Thing MakeThing(ThingDef def, ThingDef stuff = null)
        {
            Thing thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            thing.SetStuffDirect(stuff);
            thing.PostMake();
            return thing;
        }
    }

    public static class MinifyUtility
    {
        /// <summary>Packs a thing into a crate of its def's minifiedDef, as uninstalling does.</summary>
        public static MinifiedThing MakeMinified(this Thing thing)
        {
            MinifiedThing crate = (MinifiedThing)ThingMaker.MakeThing(thing.def.minifiedDef);
            crate.InnerThing = thing;
            return crate;
        }
    }

    public static class GenSpawn
    {
        /// <summary>Spawns the thing and rebuilds its map section, which prints it once; pawns are not printed.</summary>
        public static Thing Spawn(Thing thing, IntVec3 cell, Map map, bool respawningAfterLoad = false)
        {
            thing.Position = cell;
            thing.SpawnSetup(map, respawningAfterLoad);
            if (thing.def.graphicData != null)
            {
                thing.Print(new SectionLayer());
            }
            return thing;
        }
    }

    public static class GenDrop
    {
        public static bool TryDropSpawn(Thing thing, IntVec3 dropCell, Map map, ThingPlaceMode mode, out Thing resultingThing)
        {
            // This stub always succeeds and spawns exactly on dropCell, whatever the mode; the
            // game's Near mode looks for a free cell nearby and can fail.
            resultingThing = GenSpawn.Spawn(thing, dropCell, map);
            return true;
        }
    }
}

namespace RimWorld
{
    using Verse;

    public class Apparel : ThingWithComps
    {
        public Pawn Wearer;
    }

    public class CompProperties_Power : CompProperties
    {
        public float basePowerConsumption;
    }

    /// <summary>Power comp; PowerOn is set by the caller, as a power net would set it.</summary>
    public class CompPowerTrader : ThingComp
    {
        public bool PowerOn { get; set; }
    }
}
