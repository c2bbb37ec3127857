/*
 * Stand-in for the game's def classes: the def database and the def types and fields that the
 * add-on's defs and code use, with the DefOf classes the game fills by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public class Def
    {
        public string defName;
        public string label;
        public string description;

        public string LabelCap => label.CapitalizeFirst();

        public virtual void ResolveReferences()
        {
        }

        public override string ToString() => defName;
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly List<T> defsList = new List<T>();

        public static IEnumerable<T> AllDefs => defsList;

        public static List<T> AllDefsListForReading => defsList;

        public static void Add(T def)
        {
            defsList.RemoveAll(d => d.defName == def.defName);
            defsList.Add(def);
        }

        private static void Remove(T def)
        {
            defsList.Remove(def);
        }

        public static void Clear() => defsList.Clear();

        public static T GetNamedSilentFail(string defName) => defsList.FirstOrDefault(d => d.defName == defName);

        public static T GetNamed(string defName, bool errorOnFail = true)
        {
            T def = GetNamedSilentFail(defName);
            if (def == null && errorOnFail)
            {
                Log.Error("Failed to find " + typeof(T).Name + " named " + defName);
            }

            return def;
        }
    }

    public enum Tradeability
    {
        None,
        Sellable,
        Buyable,
        All
    }

    public enum TickerType
    {
        Never,
        Normal,
        Rare,
        Long
    }

    public enum ThingCategory
    {
        None,
        Pawn,
        Item,
        Building
    }

    public class ThingCategoryDef : Def
    {
    }

    public class StatModifier
    {
        public StatDef stat;
        public float value;

        /// <summary>Reads the game's short form, &lt;StatName&gt;value&lt;/StatName&gt;.</summary>
        public void LoadDataFromXmlCustom(XmlNode xmlRoot)
        {
            DirectXmlCrossRefLoader.RegisterObjectWantsCrossRef(this, nameof(stat), xmlRoot.Name);
            value = float.Parse(xmlRoot.InnerText, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public class GraphicData
    {
        public string texPath;
        public Type graphicClass;
        public Vector2 drawSize = new Vector2(1f, 1f);

        private Graphic graphic;

        public Graphic Graphic
        {
            get
            {
                if (graphic == null)
                {
                    graphic = (Graphic)Activator.CreateInstance(graphicClass ?? typeof(Graphic_Single));
                    graphic.texture = ContentFinder<Texture2D>.Get(texPath);
                }

                return graphic;
            }
        }
    }

    public class CompProperties
    {
        public Type compClass = typeof(ThingComp);
    }

    public class ApparelProperties
    {
        public List<string> layers = new List<string>();
        public List<string> bodyPartGroups = new List<string>();
    }

    public class StuffProperties
    {
        public List<StuffCategoryDef> categories = new List<StuffCategoryDef>();
        public Color color = Color.white;
    }

    public class BodyDef : Def
    {
        public List<string> partGroups = new List<string>();
    }

    public class RaceProperties
    {
        public bool humanlike;
        public BodyDef body;

        /// <summary>
        /// Humanlike here just returns the flag read from XML; the game derives it from the race's
        /// intelligence instead.
        /// </summary>
        public bool Humanlike => humanlike;
    }

    public class BuildingProperties
    {
        public bool claimable = true;
        public string storageGroupTag;
        public List<string> buildingTags = new List<string>();
        public StorageSettings fixedStorageSettings;
        public StorageSettings defaultStorageSettings;
    }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(Thing);
        public ThingCategory category;
        public TickerType tickerType;
        public GraphicData graphicData;
        public List<StatModifier> statBases = new List<StatModifier>();
        public List<StuffCategoryDef> stuffCategories;
        public int costStuffCount;
        public List<CompProperties> comps = new List<CompProperties>();
        public Tradeability tradeability = Tradeability.All;
        public List<ThingCategoryDef> thingCategories;
        public List<string> thingSetMakerTags;
        public DesignationCategoryDef designationCategory;
        public List<ResearchProjectDef> researchPrerequisites;
        public ThingDef minifiedDef;
        public bool hasInteractionCell;
        public IntVec3 interactionCellOffset;
        public BuildingProperties building;
        public ApparelProperties apparel;
        public StuffProperties stuffProps;
        public RaceProperties race;
        public List<string> weaponTags;

        public Graphic graphic => graphicData?.Graphic;

        public bool IsApparel => apparel != null;

        /// <summary>
        /// In this stub a def counts as a weapon when it has any weapon tags, and as ranged when
        /// one of them is "Gun"; the game decides both from the def's verbs and tools, not from its
        /// tags.
        /// </summary>
        public bool IsWeapon => !weaponTags.NullOrEmpty();

        public bool IsRangedWeapon => IsWeapon && weaponTags.Contains("Gun");

        /// <summary>The MarketValue entry of statBases, as in the game.</summary>
        public float BaseMarketValue
        {
            get => statBases.FirstOrDefault(m => m.stat == StatDefOf.MarketValue)?.value ?? 0f;
            set
            {
                statBases.RemoveAll(m => m.stat == StatDefOf.MarketValue);
                statBases.Add(new StatModifier { stat = StatDefOf.MarketValue, value = value });
            }
        }
    }

    public class ResearchProjectDef : Def
    {
        public float baseCost;
        public List<ResearchProjectDef> prerequisites;
    }

    public class PawnCapacityDef : Def
    {
    }

    public class JobDef : Def
    {
        public Type driverClass;
        public string reportString;
    }
}


namespace RimWorld
{
    using Verse;
    using Verse.AI;

    public class StatDef : Def
    {
        public float defaultBaseValue;
    }

    public class StuffCategoryDef : Def
    {
    }

    public class DesignationCategoryDef : Def
    {
        /// <summary>The build menu of this category: every ThingDef that names it.</summary>
        public List<ThingDef> AllResolvedDesignators = new List<ThingDef>();

        /// <summary>
        /// The list is filled here from every loaded ThingDef that names this category, so it holds
        /// ThingDefs, where the game's list of this name holds designator objects.
        /// </summary>
        public override void ResolveReferences()
        {
            AllResolvedDesignators = DefDatabase<ThingDef>.AllDefs.Where(d => d.designationCategory == this).ToList();
        }
    }

    public static class StatExtension
    {
        public static float GetStatValue(this Thing thing, StatDef stat, bool applyPostProcess = true, int cacheStaleAfterTicks = -1)
        {
            // Only the def's own base value is read, or else the stat's default; stuff, quality,
            // other modifiers and the post-process and cache arguments are ignored, unlike the
            // game, which computes the value through the stat's worker.
            return thing.def.statBases.FirstOrDefault(m => m.stat == stat)?.value ?? stat.defaultBaseValue;
        }
    }

    [DefOf]
    public static class JobDefOf
    {
        public static JobDef UseOutfitStand;
        public static JobDef Wear;
    }

    [DefOf]
    public static class StatDefOf
    {
        public static StatDef EquipDelay;
        public static StatDef MaxHitPoints;
        public static StatDef MarketValue;
    }

    [DefOf]
    public static class PawnCapacityDefOf
    {
        public static PawnCapacityDef Manipulation;
    }

    [DefOf]
    public static class MessageTypeDefOf
    {
        public static MessageTypeDef RejectInput;
        public static MessageTypeDef NeutralEvent;
    }
}
