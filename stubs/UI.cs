/*
 * Stand-in for the game's UI: windows and the window stack, widgets, Listing_Standard, float
 * menus, gizmos and commands, and the mod settings window. Nothing is drawn. Each frame
 * (WindowStack.WindowStackOnGUI) draws every open window and Widgets.Shown keeps what it showed;
 * Widgets.TypeInto and Widgets.Click queue a player's input for the next frame.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Verse;

namespace Verse
{
    public enum GameFont
    {
        Tiny,
        Small,
        Medium
    }

    public static class Text
    {
        public static GameFont Font { get; set; } = GameFont.Small;
    }

    public static class TooltipHandler
    {
        public static void TipRegion(Rect rect, string tip)
        {
            if (!tip.NullOrEmpty())
            {
                Widgets.Shown.Add("Tip: " + tip);
            }
        }
    }

    public static class Widgets
    {
        /// <summary>What the last frame showed, in order: "Label: ", "Field: ", "Button: ", "Checkbox: ".</summary>
        public static readonly List<string> Shown = new List<string>();

        private static readonly Dictionary<int, string> typed = new Dictionary<int, string>();
        private static readonly HashSet<string> clicked = new HashSet<string>();
        private static int fieldIndex;

        /// <summary>In the next frame, the text field drawn as number field (from 0) holds text.</summary>
        public static void TypeInto(int field, string text) => typed[field] = text;

        /// <summary>In the next frame, the button or checkbox with this label is clicked.</summary>
        public static void Click(string label) => clicked.Add(label);

        internal static void BeginFrame()
        {
            Shown.Clear();
            fieldIndex = 0;
        }

        internal static void EndFrame()
        {
            typed.Clear();
            clicked.Clear();
        }

        public static void Label(Rect rect, string label) => Shown.Add("Label: " + label);

        public static string TextField(Rect rect, string text, int maxLength = int.MaxValue)
        {
            if (typed.TryGetValue(fieldIndex++, out string input))
            {
                text = input.Length > maxLength ? input.Substring(0, maxLength) : input;
            }

            Shown.Add("Field: " + text);
            return text;
        }

        public static bool ButtonText(Rect rect, string label)
        {
            Shown.Add("Button: " + label);
            return clicked.Remove(label);
        }

        public static void CheckboxLabeled(Rect rect, string label, ref bool checkOn)
        {
            if (clicked.Remove(label))
            {
                checkOn = !checkOn;
            }

            Shown.Add("Checkbox: " + label + " = " + checkOn);
        }
    }

    public class Listing_Standard
    {
        private Rect rect;

        /// <summary>
        /// This stub gives every row this same rect; the game's listing moves each new row below
        /// the last one.
        /// </summary>
        public void Begin(Rect rect) => this.rect = rect;

        public void End()
        {
        }

        public void Label(string label, float maxHeight = -1f, string tooltip = null)
        {
            Widgets.Label(rect, label);
            TooltipHandler.TipRegion(rect, tooltip);
        }

        /// <summary>
        /// This stub ignores editMultiplier and only offers the text field; the game also draws
        /// minus and plus buttons that step the value by multiples of it.
        /// </summary>
        public void IntEntry(ref int val, ref string editBuffer, int editMultiplier = 1) =>
            TextFieldNumeric(ref val, ref editBuffer, int.MinValue, int.MaxValue);

        /// <summary>Takes the typed number only when it parses and lies within min and max.</summary>
        public void TextFieldNumeric<T>(ref T val, ref string buffer, float min = 0f, float max = 1E+09f) where T : struct
        {
            buffer = Widgets.TextField(rect, buffer);
            if (double.TryParse(buffer, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) && parsed >= min && parsed <= max)
            {
                val = (T)Convert.ChangeType(parsed, typeof(T), CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// This stub draws nothing and leaves no gap; the game draws a line across the listing and
        /// moves down past it.
        /// </summary>
        public void GapLine()
        {
        }

        public void CheckboxLabeled(string label, ref bool checkOn, string tooltip = null)
        {
            Widgets.CheckboxLabeled(rect, label, ref checkOn);
            TooltipHandler.TipRegion(rect, tooltip);
        }

        public bool ButtonText(string label) => Widgets.ButtonText(rect, label);
    }

    public abstract class Window
    {
        public bool doCloseX;
        public bool closeOnAccept;
        public bool closeOnCancel;
        public bool absorbInputAroundWindow;
        public bool forcePause;

        public virtual Vector2 InitialSize => new Vector2(500f, 500f);

        public abstract void DoWindowContents(Rect inRect);

        public virtual void PreClose()
        {
        }

        public void Close(bool doCloseSound = true) => Find.WindowStack.TryRemove(this);
    }

    public class WindowStack
    {
        private readonly List<Window> windows = new List<Window>();

        public IReadOnlyList<Window> Windows => windows;

        public void Add(Window window) => windows.Add(window);

        public bool TryRemove(Window window)
        {
            if (!windows.Remove(window))
            {
                return false;
            }

            window.PreClose();
            return true;
        }

        /// <summary>One frame: every open window draws its contents.</summary>
        public void WindowStackOnGUI()
        {
            Widgets.BeginFrame();
            foreach (Window window in windows.ToList())
            {
                window.DoWindowContents(new Rect(0f, 0f, window.InitialSize.x - 36f, window.InitialSize.y - 36f));
            }

            Widgets.EndFrame();
        }
    }

    public class Dialog_ModSettings : Window
    {
        private readonly Mod mod;

        public Dialog_ModSettings(Mod mod)
        {
            this.mod = mod;
            doCloseX = true;
        }

        public override void DoWindowContents(Rect inRect)
        {
            Widgets.Label(inRect, mod.SettingsCategory());
            mod.DoSettingsWindowContents(inRect);
        }

        public override void PreClose() => mod.WriteSettings();
    }

    public class FloatMenuOption
    {
        public string Label;
        public Action action;

        public FloatMenuOption(string label, Action action)
        {
            Label = label;
            this.action = action;
        }

        public bool Disabled => action == null;

        public void Chosen() => action?.Invoke();
    }

    /// <summary>Each option is a button; choosing one closes the menu.</summary>
    public class FloatMenu : Window
    {
        public readonly List<FloatMenuOption> options;

        public FloatMenu(List<FloatMenuOption> options)
        {
            this.options = options;
        }

        public override void DoWindowContents(Rect inRect)
        {
            foreach (FloatMenuOption option in options)
            {
                if (Widgets.ButtonText(inRect, option.Label) && !option.Disabled)
                {
                    option.Chosen();
                    Close();
                }
            }
        }
    }

    public abstract class Gizmo
    {
        public abstract void ProcessInput(Event ev);
    }

    public class Command : Gizmo
    {
        public Texture2D icon;
        public string defaultLabel;
        public string defaultDesc;
        public Color defaultIconColor = Color.white;

        public virtual string Label => defaultLabel;

        public virtual string Desc => defaultDesc;

        public virtual IEnumerable<FloatMenuOption> RightClickFloatMenuOptions => Enumerable.Empty<FloatMenuOption>();

        public override void ProcessInput(Event ev)
        {
        }
    }

    public class Command_Action : Command
    {
        public Action action;

        public override void ProcessInput(Event ev)
        {
            base.ProcessInput(ev);
            action();
        }
    }

    public class Command_Toggle : Command
    {
        public Func<bool> isActive;
        public Action toggleAction;

        public override void ProcessInput(Event ev)
        {
            base.ProcessInput(ev);
            toggleAction();
        }
    }

    public static class TexButton
    {
        public static readonly Texture2D Rename = ContentFinder<Texture2D>.Get("UI/Buttons/Rename");
    }
}

namespace RimWorld
{
    using Verse.AI;

    public static class TexCommand
    {
        public static readonly Texture2D ForbidOff = ContentFinder<Texture2D>.Get("UI/Designators/ForbidOff");
    }

    public static class FloatMenuUtility
    {
        /// <summary>An order on a thing another pawn holds is shown as reserved and can't be chosen.</summary>
        public static FloatMenuOption DecoratePrioritizedTask(FloatMenuOption option, Pawn pawn, LocalTargetInfo target)
        {
            Pawn holder = pawn.Map?.reservationManager.FirstReserverOf(target);
            if (holder != null && holder != pawn)
            {
                option.Label += " (reserved by " + holder.LabelShort + ")";
                option.action = null;
            }

            return option;
        }
    }
}
