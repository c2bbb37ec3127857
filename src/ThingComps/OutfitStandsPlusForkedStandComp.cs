/*
 * Names an outfit stand and copies apparel policy filters into its storage filter. DisplayName
 * takes the pawn from the stand's assignable comp first, then a stored custom name, then the
 * stand's own label, and the rename dialog below edits that custom name. The chosen policy ids are
 * saved with the stand. Toggling a policy or clearing the list resets a per-tick guard and then
 * calls SyncApparelPolicyFilter. That method sets every apparel def in the stand's filter to
 * allowed or disallowed, depending on whether any chosen policy allows it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using UnityEngine;

namespace OutfitStandsPlusForked.ThingComps
{
    public class OutfitStandsPlusForkedStandComp : ThingComp
    {
        private string customName;
        /// <summary>
        /// Ids of ApparelPolicy entries in the game's outfit database; PostExposeData keeps this
        /// non-null after loading, so the Contains/Add/Remove calls below can rely on it.
        /// </summary>
        private List<int> syncedApparelPolicyIds = new List<int>();
        /// <summary>
        /// Game tick of the last completed sync, so the full ThingDef scan runs at most once per
        /// tick; -1 lets the next call run.
        /// </summary>
        private int lastPolicySyncTick = -1;

        public Building_OutfitStand Stand => parent as Building_OutfitStand;

        /// <summary>
        /// First pawn of the stand's assignable comp, or null when the comp is absent or nobody is
        /// assigned.
        /// </summary>
        public Pawn AssignedPawn
        {
            get
            {
                CompAssignableToPawn_OutfitStandsPlusForkedBase comp = Stand?.GetComp<CompAssignableToPawn_OutfitStandsPlusForkedBase>();
                return comp?.AssignedPawns?.FirstOrDefault();
            }
        }

        /// <summary>
        /// An assigned pawn's name wins over the custom name, so the custom name stays stored but
        /// hidden until the stand is unassigned.
        /// </summary>
        public string DisplayName
        {
            get
            {
                Pawn pawn = AssignedPawn;
                if (pawn != null)
                {
                    return "OutfitStandsPlusForked_AutoStandName".Translate(GetPawnNickName(pawn));
                }

                if (!customName.NullOrEmpty())
                {
                    return customName;
                }

                return parent.LabelCap;
            }
        }

        public bool HasCustomName => !customName.NullOrEmpty();

        public string CustomName => customName;

        public bool HasAssignedPawnName => AssignedPawn != null;

        public IReadOnlyList<int> SyncedApparelPolicyIds => syncedApparelPolicyIds;

        public override void PostExposeData()
        {
            base.PostExposeData();
            Scribe_Values.Look(ref customName, "OutfitStandsPlusCustomName");
            Scribe_Collections.Look(ref syncedApparelPolicyIds, "OutfitStandsPlusSyncedApparelPolicyIds", LookMode.Value);
            // A save without this key leaves the list null; replacing it keeps later Contains and
            // Add calls from throwing.
            if (Scribe.mode == LoadSaveMode.PostLoadInit && syncedApparelPolicyIds == null)
            {
                syncedApparelPolicyIds = new List<int>();
            }
        }

        public void SetCustomName(string name)
        {
            // Null or empty clears the name, and other text is trimmed, so "  Armory " is stored
            // as "Armory".
            customName = name.NullOrEmpty() ? null : name.Trim();
        }

        private static string GetPawnNickName(Pawn pawn)
        {
            // Uses the short name when the pawn has one and it is not empty, otherwise the pawn's
            // short label.
            string nickName = pawn.Name?.ToStringShort;
            if (!nickName.NullOrEmpty())
            {
                return nickName;
            }

            return pawn.LabelShort;
        }

        public bool IsPolicySelected(ApparelPolicy policy)
        {
            return policy != null && syncedApparelPolicyIds.Contains(policy.id);
        }

        /// <summary>
        /// Adds the id if absent or removes it if present, then clears the tick guard so the filter
        /// is rebuilt at once, even within the same tick as an earlier sync.
        /// </summary>
        public void TogglePolicy(ApparelPolicy policy)
        {
            if (policy == null)
            {
                return;
            }

            if (syncedApparelPolicyIds.Contains(policy.id))
            {
                syncedApparelPolicyIds.Remove(policy.id);
            }
            else
            {
                syncedApparelPolicyIds.Add(policy.id);
            }

            lastPolicySyncTick = -1;
            SyncApparelPolicyFilter();
        }

        /// <summary>
        /// With no chosen ids this returns at once and leaves the stand's filter as last set, so
        /// removing the last policy does not undo earlier filter changes.
        /// </summary>
        public void SyncApparelPolicyFilter()
        {
            Building_OutfitStand stand = Stand;
            if (stand == null || syncedApparelPolicyIds.NullOrEmpty())
            {
                return;
            }

            if (Current.Game?.outfitDatabase == null)
            {
                return;
            }

            // Without a tick manager the tick reads as -1, the same value as a reset guard.
            int currentTick = Find.TickManager?.TicksGame ?? -1;
            if (lastPolicySyncTick == currentTick)
            {
                return;
            }

            lastPolicySyncTick = currentTick;

            List<ApparelPolicy> selectedPolicies = Current.Game.outfitDatabase.AllOutfits
                .Where(policy => syncedApparelPolicyIds.Contains(policy.id))
                .ToList();

            // Every chosen id points at a policy that no longer exists, so the list is emptied and
            // later calls return early.
            if (selectedPolicies.Count == 0)
            {
                syncedApparelPolicyIds.Clear();
                return;
            }

            // The stand allows the union of the chosen policies: if policy A allows parkas and B
            // allows dusters, both are allowed, and an apparel def allowed by neither is
            // disallowed, overriding any manual setting for it.
            foreach (ThingDef apparelDef in DefDatabase<ThingDef>.AllDefs.Where(def => def.apparel != null))
            {
                bool allow = selectedPolicies.Any(policy => policy.filter.Allows(apparelDef));
                stand.StoreSettings.filter.SetAllow(apparelDef, allow);
            }
        }

        public override IEnumerable<Gizmo> CompGetGizmosExtra()
        {
            yield return new Command_Action
            {
                icon = TexButton.Rename,
                defaultLabel = "OutfitStandsPlusForked_RenameStand_Label".Translate(),
                action = OpenRenameDialog
            };
            yield return new Command_Action
            {
                icon = ContentFinder<Texture2D>.Get("UI/Commands/SwapOutfits"),
                defaultLabel = "OutfitStandsPlusForked_ApparelPolicySync_Label".Translate(),
                defaultDesc = "OutfitStandsPlusForked_ApparelPolicySync_Desc".Translate(),
                action = ShowPolicyMenu
            };
        }

        private void ShowPolicyMenu()
        {
            List<FloatMenuOption> options = new List<FloatMenuOption>();
            List<ApparelPolicy> policies = Current.Game?.outfitDatabase?.AllOutfits;

            if (policies == null || policies.Count == 0)
            {
                options.Add(new FloatMenuOption("OutfitStandsPlusForked_NoApparelPolicies".Translate(), null));
            }
            else
            {
                foreach (ApparelPolicy policy in policies)
                {
                    // Each option's delegate captures its own loop variable, so it toggles the
                    // policy it was made for.
                    string prefix = IsPolicySelected(policy) ? "[x] " : "[ ] ";
                    options.Add(new FloatMenuOption(prefix + policy.label, delegate
                    {
                        TogglePolicy(policy);
                    }));
                }
            }

            // The clear option appears only when something is chosen; its sync call then returns
            // early on the empty list, leaving the filter unchanged.
            if (!syncedApparelPolicyIds.NullOrEmpty())
            {
                options.Add(new FloatMenuOption("OutfitStandsPlusForked_ClearApparelPolicySync".Translate(), delegate
                {
                    syncedApparelPolicyIds.Clear();
                    lastPolicySyncTick = -1;
                    SyncApparelPolicyFilter();
                }));
            }

            Find.WindowStack.Add(new FloatMenu(options));
        }

        private void OpenRenameDialog()
        {
            Find.WindowStack.Add(new Dialog_OutfitStandsPlusForkedRenameStand(this));
        }
    }

    /// <summary>
    /// Modal, game-pausing window that edits the comp's custom name; OK stores the typed text, and
    /// Clear removes the name.
    /// </summary>
    public class Dialog_OutfitStandsPlusForkedRenameStand : Window
    {
        private readonly OutfitStandsPlusForkedStandComp comp;
        private string nameBuffer;

        public override Vector2 InitialSize => new Vector2(420f, 160f);

        public Dialog_OutfitStandsPlusForkedRenameStand(OutfitStandsPlusForkedStandComp comp)
        {
            this.comp = comp;
            // Starts with the custom name, or empty without one, even while a pawn-based name is
            // shown.
            nameBuffer = comp.HasCustomName ? comp.CustomName : string.Empty;
            doCloseX = true;
            closeOnAccept = true;
            closeOnCancel = true;
            absorbInputAroundWindow = true;
            forcePause = true;
        }

        public override void DoWindowContents(Rect inRect)
        {
            Text.Font = GameFont.Medium;
            Widgets.Label(new Rect(0f, 0f, inRect.width, 32f), "OutfitStandsPlusForked_RenameStand_Label".Translate());
            Text.Font = GameFont.Small;

            // Input is capped at 60 characters.
            nameBuffer = Widgets.TextField(
                new Rect(0f, 42f, inRect.width, 32f),
                nameBuffer, 60);

            float buttonWidth = 120f;
            // OK sits at the bottom right and Clear sits 10 pixels to its left; for a width of 400
            // that puts OK at x=280 and Clear at x=150.
            Rect okRect = new Rect(inRect.width - buttonWidth, inRect.height - 35f, buttonWidth, 35f);
            Rect clearRect = new Rect(inRect.width - buttonWidth * 2f - 10f, inRect.height - 35f, buttonWidth, 35f);

            if (Widgets.ButtonText(clearRect, "OutfitStandsPlusForked_ClearName".Translate()))
            {
                comp.SetCustomName(null);
                Close();
            }

            if (Widgets.ButtonText(okRect, "OK".Translate()))
            {
                // An empty buffer clears the name, because SetCustomName treats empty text as no
                // name.
                comp.SetCustomName(nameBuffer);
                Close();
            }
        }
    }
}
