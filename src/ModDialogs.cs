/*
 * Two windows carry a merge request. The first lists the map's merge candidates in two dropdowns.
 * On confirm it checks that two different pawns are picked and that neither has dissonance or an
 * active mental state. It then either starts the combination on the building or, when the
 * backstory setting is on, opens the second window and closes itself. The second window offers
 * each pawn's existing childhood and adulthood plus a random row. It passes both picks, null for
 * the random row, to a callback that holds the captured pair and starts the combination.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace CombineColonistsMod
{
    public class Dialog_ColonistSelection : Window
    {
        /// <summary>
        /// Building that receives the StartColonistCombination call once both pawns are confirmed.
        /// </summary>
        private Building_ColonistCombiner combiner;
        /// <summary>
        /// Both slots are null until chosen, and they can end up holding the same pawn because the
        /// slot 1 menu does not exclude the slot 2 pawn.
        /// </summary>
        private Pawn selectedColonist1 = null;
        private Pawn selectedColonist2 = null;
        /// <summary>
        /// Candidate list fixed when the window opens; pawns that change state afterwards are not
        /// reflected until the dialog is reopened.
        /// </summary>
        private List<Pawn> availableColonists;

        public override Vector2 InitialSize => new Vector2(400f, 250f);

        public Dialog_ColonistSelection(Building_ColonistCombiner combiner)
        {
            this.combiner = combiner;
            this.availableColonists = Building_ColonistCombiner.GetMergeCandidates(combiner.Map).ToList();
            this.doCloseButton = true;
            this.doCloseX = true;
        }

        /// <summary>
        /// Prisoners get their short label passed into a translated suffix string, so they stand
        /// out in the menus; other pawns show the plain short label.
        /// </summary>
        private static string LabelFor(Pawn p)
        {
            if (p.IsPrisoner)
                return "ColonistMerger_Dialog_Selection_PrisonerSuffix".Translate(p.LabelShort);
            return p.LabelShort;
        }

        /// <summary>
        /// Runs every GUI frame at fixed y positions (40, 80, 110, 130), so the labels and the
        /// warning reflect the current selections immediately.
        /// </summary>
        public override void DoWindowContents(Rect inRect)
        {
            Text.Font = GameFont.Medium;
            Widgets.Label(new Rect(0, 0, inRect.width, 30), "ColonistMerger_Dialog_Selection_Title".Translate());

            Text.Font = GameFont.Small;

            string selectName = "ColonistMerger_Dialog_Selection_Select".Translate();
            
            // Colonist 1 selection
            Widgets.Label(new Rect(0, 40, 150, 30), "ColonistMerger_Dialog_Selection_Colonist1".Translate());
            if (Widgets.ButtonText(new Rect(160, 40, 200, 30), selectedColonist1 != null ? LabelFor(selectedColonist1) : selectName))
            {
                // Lists every candidate, including whoever sits in slot 2, which is why the
                // same-pawn warning and the confirm check below are still needed.
                var options = availableColonists.Select(p => new FloatMenuOption(LabelFor(p), () => selectedColonist1 = p)).ToList();
                Find.WindowStack.Add(new FloatMenu(options));
            }

            // Colonist 2 selection
            Widgets.Label(new Rect(0, 80, 150, 30), "ColonistMerger_Dialog_Selection_Colonist2".Translate());
            if (Widgets.ButtonText(new Rect(160, 80, 200, 30), selectedColonist2 != null ? LabelFor(selectedColonist2) : selectName))
            {
                // Excludes the slot 1 pawn; if that leaves nothing, a single entry with no action
                // is shown so the menu is never empty.
                var options = availableColonists.Where(p => p != selectedColonist1).Select(p => new FloatMenuOption(LabelFor(p), () => selectedColonist2 = p)).ToList();
                if (options.Count == 0)
                {
                    options.Add(new FloatMenuOption("ColonistMerger_Dialog_Selection_NoValid".Translate(), null));
                }
                Find.WindowStack.Add(new FloatMenu(options));
            }

            // Show validation feedback
            if (selectedColonist1 == selectedColonist2 && selectedColonist1 != null)
            {
                // Shown only as a hint; the confirm handler repeats the check and blocks the
                // merge.
                Widgets.Label(new Rect(0, 110, inRect.width, 30), "ColonistMerger_Dialog_Selection_DifferentRequired".Translate());
            }

            // Confirm button
            if (Widgets.ButtonText(new Rect(0, 130, inRect.width, 30), "ColonistMerger_Dialog_Selection_Confirm".Translate()))
            {
                // The checks run in order: both chosen, different, no dissonance, no mental state.
                // Each failure posts a reject message and returns, leaving the window open for
                // another try.
                if (selectedColonist1 == null || selectedColonist2 == null)
                {
                    Messages.Message("ColonistMerger_Msg_MustSelectTwo".Translate(), MessageTypeDefOf.RejectInput);
                    return;
                }

                if (selectedColonist1 == selectedColonist2)
                {
                    Messages.Message("ColonistMerger_Msg_CannotSameColonist".Translate(), MessageTypeDefOf.RejectInput);
                    return;
                }

                // Check if colonists have dissonance or active mental state
                if (Building_ColonistCombiner.HasParadoxicalDissonance(selectedColonist1) || Building_ColonistCombiner.HasParadoxicalDissonance(selectedColonist2))
                {
                    Messages.Message("ColonistMerger_Msg_DissonanceBlocks".Translate(), MessageTypeDefOf.RejectInput);
                    return;
                }

                if (Building_ColonistCombiner.HasActiveMentalState(selectedColonist1) || Building_ColonistCombiner.HasActiveMentalState(selectedColonist2))
                {
                    Messages.Message("ColonistMerger_Msg_MentalStateBlocks".Translate(), MessageTypeDefOf.RejectInput);
                    return;
                }

                // Show backstory selection if setting is enabled
                if (ColonistMergerMod.Settings?.showBackstoryDialog == true)
                {
                    // The callback captures these locals, so it keeps the pair even after this
                    // window closes.
                    var c1 = this.selectedColonist1;
                    var c2 = this.selectedColonist2;
                    Find.WindowStack.Add(new Dialog_BackstorySelection(c1, c2,
                        onConfirm: (childhood, adulthood) => combiner.StartColonistCombination(c1, c2, childhood, adulthood)));
                    Close();
                }
                else
                {
                    // No backstory choices are passed on this path.
                    combiner.StartColonistCombination(selectedColonist1, selectedColonist2);
                    Close();
                }
            }
        }
    }

    /// <summary>
    /// Lets the player pick which pawn's childhood and adulthood the result keeps, or leave either
    /// random, then reports both picks through the callback.
    /// </summary>
    public class Dialog_BackstorySelection : Window
    {
        private readonly Pawn c1, c2;
        private readonly Action<BackstoryDef, BackstoryDef> onConfirm;
        /// <summary>
        /// Null means the random row is selected; both start null, so random is preselected in each
        /// section.
        /// </summary>
        private BackstoryDef chosenChild;
        private BackstoryDef chosenAdult;

        public override Vector2 InitialSize => new Vector2(600f, 460f);

        public Dialog_BackstorySelection(Pawn c1, Pawn c2, Action<BackstoryDef, BackstoryDef> onConfirm)
        {
            this.c1 = c1;
            this.c2 = c2;
            this.onConfirm = onConfirm;
            doCloseX = true;
            // The game stays paused while the choice is open.
            forcePause = true;
        }

        public override void DoWindowContents(Rect inRect)
        {
            Text.Font = GameFont.Medium;
            Widgets.Label(new Rect(0, 0, inRect.width, 30), "ColonistMerger_Dialog_Backstory_Title".Translate());

            Text.Font = GameFont.Small;
            Widgets.Label(new Rect(0, 32, inRect.width, 20), "ColonistMerger_Dialog_Backstory_Hint".Translate());

            // Running vertical cursor; each section returns the y below its last row, so the later
            // sections follow whatever number of rows (2 or 3) the earlier one drew.
            float y = 62f;

            // Childhood section
            Widgets.Label(new Rect(0, y, inRect.width, 24), "ColonistMerger_Dialog_Backstory_Childhood".Translate());
            y += 28f;
            y = DrawBackstoryRow(inRect, y, true);
            y += 16f;

            // Adulthood section
            Widgets.Label(new Rect(0, y, inRect.width, 24), "ColonistMerger_Dialog_Backstory_Adulthood".Translate());
            y += 28f;
            y = DrawBackstoryRow(inRect, y, false);
            y += 20f;

            // Confirm
            if (Widgets.ButtonText(new Rect(0, y, inRect.width, 35), "ColonistMerger_Dialog_Backstory_Confirm".Translate()))
            {
                // Only this button triggers the callback; closing with the X starts nothing.
                onConfirm?.Invoke(chosenChild, chosenAdult);
                Close();
            }
        }

        /// <summary>
        /// Builds the rows for one section and returns the new y. For example, if both pawns share
        /// the same childhood def, there is one pawn row plus random, so y advances by 2 × 30 = 60.
        /// </summary>
        private float DrawBackstoryRow(Rect inRect, float y, bool isChildhood)
        {
            var bs1 = isChildhood ? c1.story?.Childhood : c1.story?.Adulthood;
            var bs2 = isChildhood ? c2.story?.Childhood : c2.story?.Adulthood;
            var chosen = isChildhood ? chosenChild : chosenAdult;

            var options = new List<(string label, BackstoryDef bs, Pawn pawn)>();
            // Only add options if the colonist has this slot filled (and it's not an empty duplicate)
            if (bs1 != null)
                options.Add(("ColonistMerger_Dialog_Backstory_OptionLabel".Translate(c1.LabelShort, bs1.title).ToString(), bs1, c1));
            if (bs2 != null && bs2 != bs1)
                options.Add(("ColonistMerger_Dialog_Backstory_OptionLabel".Translate(c2.LabelShort, bs2.title).ToString(), bs2, c2));
            options.Add(("ColonistMerger_Dialog_Backstory_Random".Translate().ToString(), null, null));

            foreach (var (label, bs, pawn) in options)
            {
                Rect rowRect = new Rect(20f, y, inRect.width - 20f - 4f, 28f);
                // With chosen still null, this matches the random row, whose backstory is null.
                bool isSelected = chosen == bs;
                if (Widgets.RadioButtonLabeled(rowRect, label, isSelected))
                {
                    if (isChildhood) chosenChild = bs;
                    else chosenAdult = bs;
                }
                TooltipHandler.TipRegion(rowRect, BuildTooltip(bs, pawn));
                y += 30f;
            }
            return y;
        }

        /// <summary>
        /// Returns the random hint for the random row. If building the full description throws, it
        /// falls back to the description, then the title, then a translated fallback text.
        /// </summary>
        private static string BuildTooltip(BackstoryDef bs, Pawn pawn)
        {
            if (bs == null) return "ColonistMerger_Dialog_Backstory_TooltipRandom".Translate();
            try { return bs.FullDescriptionFor(pawn).Resolve(); }
            catch { return bs.description ?? bs.title ?? "ColonistMerger_Dialog_Backstory_TooltipFallback".Translate(); }
        }
    }
}
