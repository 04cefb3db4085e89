/*
 * Stores the player's merge options and draws them on the mod settings page. The mod constructor
 * loads the saved values into a static instance that other code reads. ExposeData saves and
 * restores each field under its own key, with a default matching the field's initializer. The
 * settings window writes changes straight into that shared instance through checkboxes, radio
 * buttons and a slider.
 */
using UnityEngine;
using Verse;

namespace CombineColonistsMod
{
    /// <summary>
    /// Chosen by the radio pair in the settings window; SumXp is the default.
    /// </summary>
    public enum SkillMergeMode
    {
        SumXp,
        MaxLevel
    }

    /// <summary>
    /// Each initializer here must match the default passed in ExposeData, or a fresh install and a
    /// reload of an old config would disagree.
    /// </summary>
    public class ColonistMergerSettings : ModSettings
    {
        public bool showBackstoryDialog = false;
        public bool transferTitle = true;
        public bool rescueBionics = true;
        public bool rejectPregnant = true;
        public bool allowPrisoners = true;
        /// <summary>
        /// Kept in 0–1 by the slider and shown as a truncated percent, for example 0.456 displays
        /// as 45.
        /// </summary>
        public float prisonerEscapeChance = 0.3f;
        public SkillMergeMode skillMergeMode = SkillMergeMode.SumXp;

        /// <summary>
        /// On load, a key missing from the saved config takes the given default. Renaming a key
        /// therefore drops the player's stored value back to that default.
        /// </summary>
        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref showBackstoryDialog, "showBackstoryDialog", false);
            Scribe_Values.Look(ref transferTitle, "transferTitle", true);
            Scribe_Values.Look(ref rescueBionics, "rescueBionics", true);
            Scribe_Values.Look(ref rejectPregnant, "rejectPregnant", true);
            Scribe_Values.Look(ref allowPrisoners, "allowPrisoners", true);
            Scribe_Values.Look(ref prisonerEscapeChance, "prisonerEscapeChance", 0.3f);
            Scribe_Values.Look(ref skillMergeMode, "skillMergeMode", SkillMergeMode.SumXp);
        }
    }

    public class ColonistMergerMod : Mod
    {
        /// <summary>
        /// Assigned in the constructor and null before then, which is why callers read it with a
        /// null-conditional.
        /// </summary>
        public static ColonistMergerSettings Settings;

        public ColonistMergerMod(ModContentPack content) : base(content)
        {
            // Loads any saved values into the instance that the window below edits through ref.
            Settings = GetSettings<ColonistMergerSettings>();
        }

        public override string SettingsCategory()
        {
            return "ColonistMerger_Settings_Category".Translate();
        }

        public override void DoSettingsWindowContents(Rect inRect)
        {
            Listing_Standard listingStandard = new Listing_Standard();
            listingStandard.Begin(inRect);

            listingStandard.CheckboxLabeled(
                "ColonistMerger_Settings_ShowBackstory".Translate(),
                ref Settings.showBackstoryDialog,
                "ColonistMerger_Settings_ShowBackstory_Tip".Translate());

            listingStandard.Gap(8f);

            listingStandard.CheckboxLabeled(
                "ColonistMerger_Settings_TransferTitle".Translate(),
                ref Settings.transferTitle,
                "ColonistMerger_Settings_TransferTitle_Tip".Translate());

            listingStandard.Gap(8f);

            listingStandard.CheckboxLabeled(
                "ColonistMerger_Settings_RescueBionics".Translate(),
                ref Settings.rescueBionics,
                "ColonistMerger_Settings_RescueBionics_Tip".Translate());

            listingStandard.Gap(8f);

            listingStandard.CheckboxLabeled(
                "ColonistMerger_Settings_RejectPregnant".Translate(),
                ref Settings.rejectPregnant,
                "ColonistMerger_Settings_RejectPregnant_Tip".Translate());

            listingStandard.Gap(12f);

            listingStandard.Label("ColonistMerger_Settings_SkillMergeMode".Translate(), -1f, "ColonistMerger_Settings_SkillMergeMode_Tip".Translate());
            // RadioButton returns true on click; assigning the enum here is what makes the two
            // choices mutually exclusive.
            if (listingStandard.RadioButton("ColonistMerger_Settings_SkillMergeMode_SumXp".Translate(), Settings.skillMergeMode == SkillMergeMode.SumXp))
            {
                Settings.skillMergeMode = SkillMergeMode.SumXp;
            }
            if (listingStandard.RadioButton("ColonistMerger_Settings_SkillMergeMode_MaxLevel".Translate(), Settings.skillMergeMode == SkillMergeMode.MaxLevel))
            {
                Settings.skillMergeMode = SkillMergeMode.MaxLevel;
            }

            listingStandard.Gap(12f);

            listingStandard.CheckboxLabeled(
                "ColonistMerger_Settings_AllowPrisoners".Translate(),
                ref Settings.allowPrisoners,
                "ColonistMerger_Settings_AllowPrisoners_Tip".Translate());

            listingStandard.Gap(4f);

            // Displays the current value as an integer percent, for example 0.3 shows as 30.
            listingStandard.Label("ColonistMerger_Settings_PrisonerEscapeChance".Translate((int)(Settings.prisonerEscapeChance * 100)), -1f, "ColonistMerger_Settings_PrisonerEscapeChance_Tip".Translate());
            // The slider's 0 and 1 bounds are the only limit on the saved chance.
            Settings.prisonerEscapeChance = listingStandard.Slider(Settings.prisonerEscapeChance, 0f, 1f);

            listingStandard.End();
        }
    }
}
