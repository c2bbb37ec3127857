/*
 * Stand-in for the game's pawns: names, stages, work tags, health, apparel, equipment, apparel
 * policy and draft trackers, pawn generation, and the wearing, equipping, quest-lodger and
 * assignment rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Verse;
using Verse.AI;

namespace Verse
{
    public enum DevelopmentalStage
    {
        Baby,
        Child,
        Adult
    }

    public class Name : IExposable
    {
        private string nick;

        private Name()
        {
        }

        public Name(string nick)
        {
            this.nick = nick;
        }

        public string ToStringShort => nick;

        public void ExposeData() => Scribe_Values.Look(ref nick, "nick");
    }

    [Flags]
    public enum WorkTags
    {
        None = 0,
        Violent = 1,
        Shooting = 2
    }

    public class PawnCapacitiesHandler
    {
        /// <summary>Capacities the pawn has lost.</summary>
        public readonly HashSet<PawnCapacityDef> lost = new HashSet<PawnCapacityDef>();

        public bool CapableOf(PawnCapacityDef capacity) => !lost.Contains(capacity);
    }

    public class Pawn_HealthTracker
    {
        public readonly PawnCapacitiesHandler capacities = new PawnCapacitiesHandler();
        public bool Downed;
        public bool Dead;
    }

    public class Pawn : ThingWithComps
    {
        public Name Name;
        public DevelopmentalStage DevelopmentalStage = DevelopmentalStage.Adult;
        public WorkTags CombinedDisabledWorkTags;
        public Pawn_HealthTracker health = new Pawn_HealthTracker();
        public RimWorld.Pawn_ApparelTracker apparel;
        public Pawn_EquipmentTracker equipment;
        public RimWorld.Pawn_OutfitTracker outfits;
        public RimWorld.Pawn_DraftController drafter;
        public Pawn_JobTracker jobs;

        public Pawn()
        {
            apparel = new RimWorld.Pawn_ApparelTracker(this);
            equipment = new Pawn_EquipmentTracker(this);
            outfits = new RimWorld.Pawn_OutfitTracker(this);
            drafter = new RimWorld.Pawn_DraftController(this);
            jobs = new Pawn_JobTracker(this);
        }

        public RaceProperties RaceProps => def.race;

        public bool Downed => health.Downed;

        public bool Dead => health.Dead;

        public bool IsColonist => Faction == Faction.OfPlayer && RaceProps.Humanlike;

        public bool IsColonistPlayerControlled => Spawned && IsColonist && !Dead;

        public override string LabelNoCount => Name?.ToStringShort ?? def.label;

        public bool WorkTagIsDisabled(WorkTags w) => (CombinedDisabledWorkTags & w) != 0;

        public override void Tick() => jobs.JobTrackerTick();

        /// <summary>
        /// Health, drafted state and jobs are not saved here, unlike the game's pawn, which saves
        /// those trackers too, so a reloaded pawn in this stub starts undrafted, unhurt and idle.
        /// </summary>
        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Deep.Look(ref Name, "name");
            Scribe_Values.Look(ref DevelopmentalStage, "stage", DevelopmentalStage.Adult);
            Scribe_Deep.Look(ref apparel, "apparel", this);
            Scribe_Deep.Look(ref equipment, "equipment", this);
            Scribe_Deep.Look(ref outfits, "outfits", this);
        }
    }

    public class Pawn_EquipmentTracker : IExposable
    {
        private readonly Pawn pawn;
        private ThingWithComps primary;

        public Pawn_EquipmentTracker(Pawn pawn)
        {
            this.pawn = pawn;
        }

        public ThingWithComps Primary => primary;

        public void AddEquipment(ThingWithComps newEq)
        {
            if (primary != null)
            {
                Log.Error(pawn + " got equipment " + newEq + " while already having " + primary);
                return;
            }

            if (newEq.Spawned)
            {
                newEq.DeSpawn();
            }

            primary = newEq;
        }

        public void Remove(ThingWithComps eq)
        {
            if (primary == eq)
            {
                primary = null;
            }
        }

        public void ExposeData() => Scribe_Deep.Look(ref primary, "primary");
    }

    public static class PawnGenerator
    {
        /// <summary>A player colonist of the Human race.</summary>
        public static Pawn GeneratePawn(string name, DevelopmentalStage stage = DevelopmentalStage.Adult)
        {
            Pawn pawn = (Pawn)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Human"));
            pawn.Name = new Name(name);
            pawn.DevelopmentalStage = stage;
            pawn.SetFaction(Faction.OfPlayer);
            return pawn;
        }
    }
}

namespace RimWorld
{
    public class Pawn_ApparelTracker : IExposable
    {
        private readonly Pawn pawn;
        private List<Apparel> wornApparel = new List<Apparel>();
        private List<Apparel> lockedApparel = new List<Apparel>();

        public Pawn_ApparelTracker(Pawn pawn)
        {
            this.pawn = pawn;
        }

        public List<Apparel> WornApparel => wornApparel;

        public bool Wearing(Apparel ap) => wornApparel.Contains(ap);

        public bool IsLocked(Apparel ap) => lockedApparel.Contains(ap);

        public void Lock(Apparel ap) => lockedApparel.Add(ap);

        /// <summary>Takes off what clashes with the new piece, dropping it when asked, then wears it.</summary>
        public void Wear(Apparel newApparel, bool dropReplacedApparel = true, bool locked = false)
        {
            foreach (Apparel old in wornApparel.Where(a => !ApparelUtility.CanWearTogether(newApparel.def, a.def, pawn.RaceProps.body)).ToList())
            {
                Remove(old);
                if (dropReplacedApparel && pawn.Spawned)
                {
                    GenDrop.TryDropSpawn(old, pawn.Position, pawn.Map, ThingPlaceMode.Near, out _);
                }
            }

            if (newApparel.Spawned)
            {
                newApparel.DeSpawn();
            }

            wornApparel.Add(newApparel);
            newApparel.Wearer = pawn;
            if (locked)
            {
                Lock(newApparel);
            }
        }

        public void Remove(Apparel ap)
        {
            wornApparel.Remove(ap);
            lockedApparel.Remove(ap);
            ap.Wearer = null;
        }

        public void ExposeData()
        {
            Scribe_Collections.Look(ref wornApparel, "worn", LookMode.Deep);
            Scribe_Collections.Look(ref lockedApparel, "locked", LookMode.Reference);
            wornApparel.ForEach(a => a.Wearer = pawn);
        }
    }

    public class Pawn_OutfitTracker : IExposable
    {
        private Pawn pawn;
        private ApparelPolicy curApparelPolicy;

        public Pawn_OutfitTracker(Pawn pawn)
        {
            this.pawn = pawn;
            curApparelPolicy = Current.Game?.outfitDatabase.DefaultOutfit();
        }

        public ApparelPolicy CurrentApparelPolicy
        {
            get => curApparelPolicy;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => curApparelPolicy = value;
        }

        public void ExposeData()
        {
            int id = curApparelPolicy?.id ?? -1;
            Scribe_Values.Look(ref id, "policy", -1);
            curApparelPolicy = Current.Game.outfitDatabase.AllOutfits.FirstOrDefault(p => p.id == id);
        }
    }

    public class Pawn_DraftController
    {
        private Pawn pawn;
        private bool draftedInt;

        public Pawn_DraftController(Pawn pawn)
        {
            this.pawn = pawn;
        }

        public bool Drafted
        {
            get => draftedInt;
            // The setter only stores the flag in this stub, whereas the game's setter also ends or
            // clears the pawn's current jobs and updates related state when the draft changes.
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => draftedInt = value;
        }
    }

    /// <summary>
    /// CanWearTogether ignores its body argument and counts two body part groups as overlapping
    /// only when they are the same group, while the game uses the body to treat different groups
    /// that share a body part as clashing too.
    /// </summary>
    public static class ApparelUtility
    {
        /// <summary>Two pieces clash when they share a layer and a body part group.</summary>
        public static bool CanWearTogether(ThingDef A, ThingDef B, BodyDef body) =>
            !A.apparel.layers.Intersect(B.apparel.layers).Any() ||
            !A.apparel.bodyPartGroups.Intersect(B.apparel.bodyPartGroups).Any();

        public static bool HasPartsToWear(Pawn p, ThingDef apparel) =>
            apparel.apparel.bodyPartGroups.Any(g => p.RaceProps.body.partGroups.Contains(g));
    }

    public static class QuestUtility
    {
        public static bool IsQuestLodger(this Pawn p) => p.questTags.Contains("Lodger");
    }

    public static class EquipmentUtility
    {
        /// <summary>
        /// The checkBonded argument is ignored here, and only missing body parts and disabled
        /// violence refuse an item, whereas the game's check also refuses, among other cases,
        /// biocoded gear coded to another pawn and, when checkBonded is set, a weapon bonded to
        /// someone else.
        /// </summary>
        public static bool CanEquip(Thing thing, Pawn pawn, out string cantReason, bool checkBonded = true)
        {
            cantReason = null;
            if (thing.def.IsApparel && !ApparelUtility.HasPartsToWear(pawn, thing.def))
            {
                cantReason = "missing body parts";
            }
            else if (thing.def.IsWeapon && pawn.WorkTagIsDisabled(WorkTags.Violent))
            {
                cantReason = "incapable of violence";
            }

            return cantReason == null;
        }

        /// <summary>A quest lodger takes only gear its quest marked for it.</summary>
        public static bool QuestLodgerCanEquip(Thing thing, Pawn pawn) => !pawn.IsQuestLodger() || thing.questTags.Contains("Lodger");

        /// <summary>A quest lodger keeps the gear its quest marked for it.</summary>
        public static bool QuestLodgerCanUnequip(Thing thing, Pawn pawn) => !pawn.IsQuestLodger() || !thing.questTags.Contains("Lodger");
    }

    public class CompProperties_AssignableToPawn : CompProperties
    {
        public int maxAssignedPawnsCount = 1;
    }

    /// <summary>Owners of a building; its gizmo opens the owner dialog.</summary>
    public class CompAssignableToPawn : ThingComp
    {
        protected List<Pawn> assignedPawns = new List<Pawn>();

        public CompProperties_AssignableToPawn Props => (CompProperties_AssignableToPawn)props;

        public IEnumerable<Pawn> AssignedPawns => assignedPawns;

        public virtual IEnumerable<Pawn> AssigningCandidates =>
            parent.Spawned ? parent.Map.things.OfType<Pawn>().Where(p => p.IsColonist) : Enumerable.Empty<Pawn>();

        public virtual bool AssignedAnything(Pawn pawn) => assignedPawns.Contains(pawn);

        public virtual void TryAssignPawn(Pawn pawn)
        {
            if (!assignedPawns.Contains(pawn) && assignedPawns.Count < Props.maxAssignedPawnsCount)
            {
                assignedPawns.Add(pawn);
                SortAssignedPawns();
            }
        }

        public virtual void TryUnassignPawn(Pawn pawn, bool sort = true)
        {
            assignedPawns.Remove(pawn);
            if (sort)
            {
                SortAssignedPawns();
            }
        }

        public void SortAssignedPawns() => assignedPawns.Sort((a, b) => a.thingIDNumber.CompareTo(b.thingIDNumber));

        public override IEnumerable<Gizmo> CompGetGizmosExtra()
        {
            yield return new Command_Action
            {
                defaultLabel = "Set owner",
                action = () => Find.WindowStack.Add(new Dialog_AssignBuildingOwner(this))
            };
        }

        public override void PostExposeData()
        {
            Scribe_Collections.Look(ref assignedPawns, "assignedPawns", LookMode.Reference);
        }
    }

    /// <summary>One button a candidate: clicking it assigns the pawn, or unassigns an owner.</summary>
    public class Dialog_AssignBuildingOwner : Window
    {
        private readonly CompAssignableToPawn assignable;

        public Dialog_AssignBuildingOwner(CompAssignableToPawn assignable)
        {
            this.assignable = assignable;
        }

        /// <summary>
        /// Every candidate's button is drawn into the same whole inRect in this stub, unlike the
        /// game's dialog, which lays the candidates out in separate rows.
        /// </summary>
        public override void DoWindowContents(UnityEngine.Rect inRect)
        {
            foreach (Pawn pawn in assignable.AssigningCandidates.ToList())
            {
                bool owner = assignable.AssignedPawns.Contains(pawn);
                if (Widgets.ButtonText(inRect, pawn.LabelCap + (owner ? " (unassign)" : assignable.AssignedAnything(pawn) ? " (owns another)" : "")))
                {
                    if (owner)
                    {
                        assignable.TryUnassignPawn(pawn);
                    }
                    else
                    {
                        assignable.TryAssignPawn(pawn);
                    }
                }
            }
        }
    }
}
