// Stand-in of the game's API (Verse, RimWorld): windows, widgets, listings, float menus, commands, messages and letters; each control records what it draws and takes a click that the caller queued by its label.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Verse
{
    public enum GameFont { Tiny, Small, Medium }

    public static class Text
    {
        public static GameFont Font = GameFont.Small;
    }

    public abstract class Window
    {
        public bool doCloseButton;
        public bool doCloseX;
        public bool forcePause;
        public virtual Vector2 InitialSize => new Vector2(500f, 500f);
        public abstract void DoWindowContents(Rect inRect);
        public virtual void Close(bool doCloseSound = true) => Find.WindowStack.TryRemove(this);
    }

    public class WindowStack
    {
        public readonly List<Window> Windows = new List<Window>();
        public bool WindowsForcePause => Windows.Any(w => w.forcePause);
        public void Add(Window window) => Windows.Add(window);
        public bool TryRemove(Window window) => Windows.Remove(window);
        public T WindowOfType<T>() where T : Window => Windows.OfType<T>().FirstOrDefault();

        /// <summary>One frame, topmost window first so it takes a click before those below: each draws its contents, then its close button ("Close") and close X ("X").</summary>
        public void Draw()
        {
            foreach (Window window in Enumerable.Reverse(Windows.ToList()))
            {
                if (!Windows.Contains(window)) continue;
                Vector2 size = window.InitialSize;
                window.DoWindowContents(new Rect(0f, 0f, size.x, size.y));
                if (window.doCloseButton && Windows.Contains(window) && Widgets.ButtonText(new Rect(0f, size.y, 120f, 35f), "Close"))
                    window.Close();
                if (window.doCloseX && Windows.Contains(window) && Widgets.ButtonText(new Rect(size.x - 18f, 0f, 18f, 18f), "X"))
                    window.Close();
            }
        }
    }

    public static class Widgets
    {
        /// <summary>Every label drawn, in order.</summary>
        public static readonly List<string> Drawn = new List<string>();
        /// <summary>Queued clicks: the first is taken by the next control drawn with that label.</summary>
        public static readonly List<string> Clicks = new List<string>();
        /// <summary>A queued value for the next slider drawn.</summary>
        public static float? SliderValue;

        public static void Click(string label) => Clicks.Add(label);

        internal static bool Clicked(string label)
        {
            Drawn.Add(label);
            if (Clicks.Count == 0 || Clicks[0] != label) return false;
            Clicks.RemoveAt(0);
            return true;
        }

        public static void Label(Rect rect, string label) => Drawn.Add(label);
        public static bool ButtonText(Rect rect, string label) => Clicked(label);
        public static bool RadioButtonLabeled(Rect rect, string labelText, bool chosen) => Clicked(labelText);
    }

    public static class TooltipHandler
    {
        public static readonly List<string> Tips = new List<string>();
        public static void TipRegion(Rect rect, string tip) => Tips.Add(tip);
    }

    public class FloatMenuOption
    {
        public string Label;
        public Action action;
        public FloatMenuOption(string label, Action action) { Label = label; this.action = action; }
    }

    /// <summary>A menu of options; clicking one runs its action and closes the menu.</summary>
    public class FloatMenu : Window
    {
        public readonly List<FloatMenuOption> options;
        public FloatMenu(List<FloatMenuOption> options) { this.options = options; }

        public override void DoWindowContents(Rect inRect)
        {
            foreach (FloatMenuOption option in options)
            {
                if (Widgets.ButtonText(inRect, option.Label))
                {
                    option.action?.Invoke();
                    Close();
                    return;
                }
            }
        }
    }

    public class Listing_Standard
    {
        private Rect rect;
        public float CurHeight { get; private set; }

        public void Begin(Rect rect)
        {
            this.rect = rect;
            CurHeight = 0f;
        }

        public void End() { }
        public void Gap(float gapHeight = 12f) => CurHeight += gapHeight;

        private Rect NextRow(string tooltip)
        {
            var row = new Rect(rect.x, rect.y + CurHeight, rect.width, 24f);
            CurHeight += 24f;
            if (tooltip != null) TooltipHandler.TipRegion(row, tooltip);
            return row;
        }

        public void CheckboxLabeled(string label, ref bool checkOn, string tooltip = null)
        {
            NextRow(tooltip);
            if (Widgets.Clicked(label)) checkOn = !checkOn;
        }

        /// <summary>
        /// Every row is 24 units tall in this stub and maxHeight is ignored; the game sizes a label
        /// row by its text height, capped by maxHeight.
        /// </summary>
        public Rect Label(string label, float maxHeight = -1f, string tooltip = null)
        {
            Widgets.Drawn.Add(label);
            return NextRow(tooltip);
        }

        /// <summary>
        /// This stub ignores active and tabIn; the game draws the button as chosen when active is
        /// true and indents it by tabIn.
        /// </summary>
        public bool RadioButton(string label, bool active, float tabIn = 0f, string tooltip = null)
        {
            NextRow(tooltip);
            return Widgets.Clicked(label);
        }

        public float Slider(float val, float min, float max)
        {
            NextRow(null);
            if (Widgets.SliderValue is float queued)
            {
                Widgets.SliderValue = null;
                return Mathf.Clamp(queued, min, max);
            }
            return val;
        }
    }

    public abstract class Gizmo { }

    public class Command : Gizmo
    {
        public string defaultLabel;
        public string defaultDesc;
        public Texture2D icon;
        public virtual void ProcessInput() { }
    }

    public class Command_Action : Command
    {
        public Action action;
        public override void ProcessInput() => action();
    }

    public static class GizmoGridDrawer
    {
        /// <summary>Draws each command as a button under its label; a click runs it.</summary>
        public static void DrawGizmoGrid(IEnumerable<Gizmo> gizmos)
        {
            foreach (Command command in gizmos.OfType<Command>().ToList())
            {
                if (Widgets.ButtonText(new Rect(0f, 0f, 75f, 75f), command.defaultLabel)) command.ProcessInput();
            }
        }
    }

    public static class Messages
    {
        public static readonly List<string> Received = new List<string>();
        /// <summary>
        /// This stub only records the text; the game shows the message on screen.
        /// </summary>
        public static void Message(string text, MessageTypeDef def, bool historical = true) => Received.Add(text);
    }

    public class Letter
    {
        public string label;
        public string text;
        public LetterDef def;
        public LookTargets lookTargets;
    }

    public class LetterStack
    {
        public readonly List<Letter> LettersListForReading = new List<Letter>();

        public void ReceiveLetter(TaggedString label, TaggedString text, LetterDef textLetterDef, LookTargets lookTargets = null) =>
            LettersListForReading.Add(new Letter { label = label, text = text, def = textLetterDef, lookTargets = lookTargets });
    }
}
