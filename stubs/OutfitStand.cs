/*
 * Stand-in for the game's outfit stand: the building that holds apparel and one weapon, its
 * storage settings and thing filter, and the game's use-stand job with its vanilla transfer. The
 * members that the add-on patches are not inlined, so the patches take effect.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Verse;
using Verse.AI;

namespace RimWorld
{
    public interface IHaulDestination
    {
        bool HaulDestinationEnabled { get; }
    }

    public class ThingFilter : IExposable
    {
#pragma warning disable CS0649 // Set from XML.
        private List<ThingDef> thingDefs;
        private List<ThingCategoryDef> categories;
#pragma warning restore CS0649
        private HashSet<ThingDef> allowedDefs;

        /// <summary>The defs named in XML, and those in the named categories, start allowed.</summary>
        private HashSet<ThingDef> Allowed => allowedDefs ??= new HashSet<ThingDef>(DefDatabase<ThingDef>.AllDefs.Where(d =>
            (thingDefs?.Contains(d) ?? false) || (d.thingCategories?.Any(c => categories?.Contains(c) ?? false) ?? false)));

        public void SetAllow(ThingDef thingDef, bool allow)
        {
            if (allow)
            {
                Allowed.Add(thingDef);
            }
            else
            {
                Allowed.Remove(thingDef);
            }
        }

        public bool Allows(ThingDef def) => Allowed.Contains(def);

        /// <summary>
        /// Only the def is checked in this stub, while the game's filter also tests the thing's hit
        /// points, quality and special filters.
        /// </summary>
        public bool Allows(Thing t) => Allows(t.def);

        public void CopyAllowancesFrom(ThingFilter other) => allowedDefs = new HashSet<ThingDef>(other.Allowed);

        public void ExposeData() => Scribe_Collections.Look(ref allowedDefs, "allowedDefs", LookMode.Def);
    }

    public class StorageSettings : IExposable
    {
        public ThingFilter filter = new ThingFilter();

        /// <summary>The fixed settings of the building's def, which bound what this filter can take.</summary>
        public StorageSettings parentSettings;

        public bool AllowedToAccept(Thing t) => filter.Allows(t) && (parentSettings?.AllowedToAccept(t) ?? true);

        public void ExposeData() => Scribe_Deep.Look(ref filter, "filter");
    }

    public class Building_OutfitStand : Building, IHaulDestination
    {
        private List<Apparel> heldApparel = new List<Apparel>();
        private ThingWithComps heldWeapon;
        private StorageSettings settings;

        public IEnumerable<Thing> HeldItems => heldApparel.Cast<Thing>().Concat(heldWeapon == null ? Enumerable.Empty<Thing>() : new Thing[] { heldWeapon });

        public ThingWithComps HeldWeapon => heldWeapon;

        public StorageSettings StoreSettings
        {
            get
            {
                if (settings == null)
                {
                    settings = new StorageSettings { parentSettings = def.building.fixedStorageSettings };
                    settings.filter.CopyAllowancesFrom((def.building.defaultStorageSettings ?? def.building.fixedStorageSettings).filter);
                }

                return settings;
            }
        }

        bool IHaulDestination.HaulDestinationEnabled
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => true;
        }

        /// <summary>Refuses a piece that clashes with one already held.</summary>
        public bool AddApparel(Apparel apparel)
        {
            BodyDef body = DefDatabase<ThingDef>.GetNamed("Human").race.body;
            if (heldApparel.Any(a => !ApparelUtility.CanWearTogether(a.def, apparel.def, body)))
            {
                return false;
            }

            if (apparel.Spawned)
            {
                apparel.DeSpawn();
            }

            heldApparel.Add(apparel);
            return true;
        }

        public bool RemoveApparel(Apparel apparel) => heldApparel.Remove(apparel);

        public bool TryAddHeldWeapon(Thing weapon)
        {
            if (heldWeapon != null || !(weapon is ThingWithComps withComps) || !weapon.def.IsWeapon)
            {
                return false;
            }

            if (weapon.Spawned)
            {
                weapon.DeSpawn();
            }

            heldWeapon = withComps;
            return true;
        }

        public bool RemoveHeldWeapon(Thing weapon)
        {
            if (weapon == null || heldWeapon != weapon)
            {
                return false;
            }

            heldWeapon = null;
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string GetInspectString() => heldApparel.Count + " apparel held";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override IEnumerable<FloatMenuOption> GetFloatMenuOptions(Pawn selPawn)
        {
            yield return new FloatMenuOption("SwapOutfitGizmo".Translate().CapitalizeFirst(), () =>
            {
                Job job = JobMaker.MakeJob(JobDefOf.UseOutfitStand, this);
                job.playerForced = true;
                selPawn.jobs.TryTakeOrderedJob(job, JobTag.Misc);
            });
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Collections.Look(ref heldApparel, "heldApparel", LookMode.Deep);
            Scribe_Deep.Look(ref heldWeapon, "heldWeapon");
            StorageSettings storeSettings = StoreSettings;
            Scribe_Deep.Look(ref storeSettings, "settings");
            settings = storeSettings;
            settings.parentSettings = def.building.fixedStorageSettings;
        }
    }

    public class Building_KidOutfitStand : Building_OutfitStand
    {
    }

    /// <summary>The game's use-stand job: walk, wait for the moved items' EquipDelay, swap.</summary>
    public class JobDriver_UseOutfitStand : JobDriver
    {
        private int duration;

        private Building_OutfitStand Stand => (Building_OutfitStand)job.targetA.Thing;

        public override bool TryMakePreToilReservations(bool errorOnFailed) => pawn.Reserve(job.targetA, job, 1, -1, null, errorOnFailed);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Notify_Starting()
        {
            base.Notify_Starting();
            List<Apparel> incoming = Stand.HeldItems.OfType<Apparel>().ToList();
            IEnumerable<Apparel> outgoing = pawn.apparel.WornApparel.Where(w => incoming.Any(a => !ApparelUtility.CanWearTogether(a.def, w.def, pawn.RaceProps.body)));
            duration = (int)(incoming.Concat(outgoing).Sum(a => a.GetStatValue(StatDefOf.EquipDelay)) * 60f);
        }

        protected override IEnumerable<Toil> MakeNewToils()
        {
            yield return Toils_Goto.GotoThing(TargetIndex.A, PathEndMode.InteractionCell).FailOnDespawnedNullOrForbidden(TargetIndex.A);
            Toil wait = ToilMaker.MakeToil("MakeNewToils");
            wait.defaultCompleteMode = ToilCompleteMode.Delay;
            wait.defaultDuration = duration;
            wait.AddFinishAction(DoTransfer);
            yield return wait;
        }

        /// <summary>Puts on every held piece; what it replaces goes onto the stand.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DoTransfer()
        {
            foreach (Apparel apparel in Stand.HeldItems.OfType<Apparel>().ToList())
            {
                Stand.RemoveApparel(apparel);
                foreach (Apparel worn in pawn.apparel.WornApparel.Where(w => !ApparelUtility.CanWearTogether(apparel.def, w.def, pawn.RaceProps.body)).ToList())
                {
                    pawn.apparel.Remove(worn);
                    Stand.AddApparel(worn);
                }

                pawn.apparel.Wear(apparel, false);
            }
        }
    }

    /// <summary>The game's wear job: walk to the piece, wait its EquipDelay, put it on.</summary>
    public class JobDriver_Wear : JobDriver
    {
        private Apparel Apparel => (Apparel)job.targetA.Thing;

        public override bool TryMakePreToilReservations(bool errorOnFailed) => pawn.Reserve(job.targetA, job, 1, -1, null, errorOnFailed);

        protected override IEnumerable<Toil> MakeNewToils()
        {
            yield return Toils_Goto.GotoThing(TargetIndex.A, PathEndMode.OnCell).FailOnDespawnedNullOrForbidden(TargetIndex.A);
            Toil wait = ToilMaker.MakeToil("MakeNewToils");
            wait.defaultCompleteMode = ToilCompleteMode.Delay;
            wait.defaultDuration = (int)(Apparel.GetStatValue(StatDefOf.EquipDelay) * 60f);
            wait.AddFinishAction(() => pawn.apparel.Wear(Apparel));
            yield return wait;
        }
    }
}
