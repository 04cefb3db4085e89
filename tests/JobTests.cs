/*
 * End-to-end tests of the mod's features, each starting from Start and driving the building, its
 * gizmo and its dialogs with queued clicks and single ticks. Results are read back from what the
 * host records: drawn labels, received messages, recorded mesh draws, tooltips, letters, log
 * messages and the map's things. Where a test needs something other than the default, it changes
 * ColonistMergerMod.Settings or the pawns before the merge.
 */
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.AI.Group;
using Xunit;
using static CombineColonistsMod.Tests.Host;

namespace CombineColonistsMod.Tests
{
    /// <summary>One test for each job, through the mod's classes as the stand-in host joins them.</summary>
    public class JobTests
    {
        [Fact]
        public void LoadingTheModBindsEveryDefAndKey()
        {
            Start();
            // Holds the errors logged while the static constructor loaded the mod, so this checks
            // that loading itself logged none.
            Assert.Empty(LoadErrors);
            Assert.NotNull(ColonistMergerDefOf.SilkCircuit_ParadoxicalDissonance);
            Assert.NotNull(ColonistMergerDefOf.SolarFlare);
            Assert.NotNull(ColonistMergerDefOf.Vaporize_Heatwave);
            Assert.NotNull(ColonistMergerDefOf.PregnantHuman);
            Assert.Equal("Combine Colonists", MergerMod.SettingsCategory());
        }

        [Fact]
        public void SettingsPageChangesEachOptionAndTheValuesAreSavedAndReadBack()
        {
            Start(withBuilding: false);
            // Each click is queued and fires when the settings page draws that label, so all six
            // options change on the first draw below.
            foreach (string key in new[] { "ShowBackstory", "TransferTitle", "RescueBionics", "RejectPregnant", "SkillMergeMode_MaxLevel", "AllowPrisoners" })
                Widgets.Click(Keyed("ColonistMerger_Settings_" + key));
            // Read by the slider the page draws next.
            Widgets.SliderValue = 0.456f;
            MergerMod.DoSettingsWindowContents(new Rect(0f, 0f, 600f, 600f));
            Assert.Empty(Widgets.Clicks);
            // The second draw shows the values the first one set.
            MergerMod.DoSettingsWindowContents(new Rect(0f, 0f, 600f, 600f));
            // 0.456 is shown as 45%, not 46%, so the percentage is cut off rather than rounded.
            Assert.Contains("Prisoner escape chance: 45%", Widgets.Drawn);
            Assert.Contains(Keyed("ColonistMerger_Settings_SkillMergeMode_SumXp"), Widgets.Drawn);

            MergerMod.WriteSettings();
            // A new instance built from the same content, whose static Settings are then checked,
            // so each value must survive WriteSettings and the read back.
            new ColonistMergerMod(Content);
            ColonistMergerSettings s = ColonistMergerMod.Settings;
            Assert.True(s.showBackstoryDialog);
            Assert.False(s.transferTitle || s.rescueBionics || s.rejectPregnant || s.allowPrisoners);
            Assert.Equal(SkillMergeMode.MaxLevel, s.skillMergeMode);
            // Compared exactly, so the saved value must come back bit for bit.
            Assert.Equal(0.456f, s.prisonerEscapeChance);
        }

        [Fact]
        public void PlaceWorkerAcceptsTheFirstMergerOnAMapAndRefusesASecond()
        {
            Start(withBuilding: false);
            // With no merger yet on the map, placement is accepted.
            Assert.True(GenConstruct.CanPlaceAt(MergerDef, new IntVec3(5, 0, 5), TestMap).Accepted);
            Start();
            AcceptanceReport second = GenConstruct.CanPlaceAt(MergerDef, new IntVec3(5, 0, 5), TestMap);
            Assert.Equal(Keyed("ColonistMerger_PlaceWorker_OnlyOne"), second.Reason);
            // Checked against the existing merger itself, the worker accepts, so it does not count
            // the thing being checked.
            Assert.True(MergerDef.PlaceWorkers[0].AllowsPlacing(MergerDef, Merger.Position, Rot4.North, TestMap, Merger).Accepted);
        }

        [Fact]
        public void SpawnedMergerDrawsItsOverlaysAndPulsesOnlyDuringTheCountdown()
        {
            Start();
            Assert.Equal(-250f, Merger.GetComp<CompPowerTrader>().PowerOutput);
            Merger.Draw();
            // One draw for the building and one each for two overlays, in this order.
            Assert.Equal(new[] { "Things/Building/ColonistCombiner", "UI/Overlays/DefaultOverlay", "UI/Overlays/DefaultOverlay" },
                Graphics.Draws.Select(d => d.material.mainTexture.name));

            Merge(Colonist("Alice", 13), Colonist("Robert", 14));
            TickUntilCountdown();
            Graphics.Draws.Clear();
            MergerDef.comps.OfType<CompProperties_OverlayEffect>().Single().GlowingRingEffect = true;
            // Two frames: the question-mark pulse is drawn once per frame with a different alpha,
            // while the mote bubble is made once, not once per frame.
            Merger.Draw();
            Merger.Draw();
            Assert.Single(TestMap.listerThings.AllThings.OfType<MoteBubble>());
            var pulses = Graphics.Draws.Where(d => d.material.mainTexture.name == "UI/Overlays/QuestionMark").Select(d => d.color.Value.a).ToList();
            Assert.Equal(2, pulses.Count);
            Assert.NotEqual(pulses[0], pulses[1]);
        }

        [Fact]
        public void MergeCommandOpensTheDialogAndCancelCommandStopsTheMerge()
        {
            Start();
            Pawn a = Colonist("Alice", 5), b = Colonist("Robert", 7);
            // While idle the gizmo shows this icon; once a run starts it shows the delete icon, as
            // checked below.
            Assert.Equal("UI/Commands/MergeCaravans", MergerCommand.icon.name);
            ChooseCommand();
            Assert.NotNull(Find.WindowStack.WindowOfType<Dialog_ColonistSelection>());
            Click(Keyed("ColonistMerger_Dialog_Selection_Select"));
            // The select menu lists the candidates by short label.
            Assert.Equal(new[] { "Alice", "Robert" }, Find.WindowStack.WindowOfType<FloatMenu>().options.Select(o => o.Label));

            // The menu is already open, so the pawn is clicked directly instead of through Pick.
            Click("Alice");
            Pick(b);
            Click(Keyed("ColonistMerger_Dialog_Selection_Confirm"));
            Tick(10);
            Assert.Equal("UI/Buttons/Delete", MergerCommand.icon.name);
            ChooseCommand();
            Assert.Contains(Keyed("ColonistMerger_Msg_Canceled"), Messages.Received);
            Assert.True(Idle);
        }

        [Fact]
        public void SelectionDialogRejectsEachInvalidPairAndStartsAValidOne()
        {
            Start();
            Pawn a = Colonist("Alice", 5), b = Colonist("Robert", 7);
            Prisoner("Cleo", 9, new Faction("Pirates"));
            string confirm = Keyed("ColonistMerger_Dialog_Selection_Confirm");
            ChooseCommand();
            // Confirm with no pick and then with one pick each give the must-select-two message.
            Click(confirm);
            Pick(a);
            Click(confirm);
            Assert.Equal(new[] { Keyed("ColonistMerger_Msg_MustSelectTwo"), Keyed("ColonistMerger_Msg_MustSelectTwo") }, Messages.Received);
            Click(Keyed("ColonistMerger_Dialog_Selection_Select"));
            // Alice, already picked, is not offered again; the prisoner is offered with the
            // suffix, since prisoners are allowed under the defaults.
            Assert.Equal(new[] { "Robert", "Cleo (prisoner)" }, Find.WindowStack.WindowOfType<FloatMenu>().options.Select(o => o.Label));
            // This sequence leaves the same pawn picked twice, so the dialog draws its warning and
            // the confirm below is refused as the same colonist.
            Click("Robert");
            Click("Alice");
            Click("Robert");
            Assert.Contains(Keyed("ColonistMerger_Dialog_Selection_DifferentRequired"), Widgets.Drawn);
            Click(confirm);
            // Restores two different pawns for the checks that follow.
            Click("Robert");
            Click("Alice");

            // Each blocker is set for exactly one confirm and removed after it, so each confirm
            // fails on one check alone.
            Hediff dissonance = b.health.AddHediff(Dissonance);
            Click(confirm);
            b.health.RemoveHediff(dissonance);
            a.MentalState = new MentalState();
            Click(confirm);
            a.MentalState = null;
            Assert.Equal(new[] { "MustSelectTwo", "MustSelectTwo", "CannotSameColonist", "DissonanceBlocks", "MentalStateBlocks" }.Select(k => Keyed("ColonistMerger_Msg_" + k)),
                Messages.Received);
            Assert.True(Idle);
            Click(confirm);
            Assert.Null(Find.WindowStack.WindowOfType<Dialog_ColonistSelection>());
            Assert.False(Idle);
        }

        [Fact]
        public void BackstoryDialogOffersEachPawnsBackstoriesAndTheHybridGetsThePicks()
        {
            Start();
            ColonistMergerMod.Settings.showBackstoryDialog = true;
            Pawn a = Colonist("Alice", 5), b = Colonist("Robert", 7);
            b.story.Childhood = Named<BackstoryDef>("StreetKid");
            b.story.Adulthood = Named<BackstoryDef>("Medic");
            // With the backstory option on, confirming opens the backstory dialog instead of
            // starting the run, and the game stays paused while it is open.
            Merge(a, b);
            Assert.Null(Find.WindowStack.WindowOfType<Dialog_ColonistSelection>());
            Assert.True(Find.TickManager.Paused);
            Assert.True(Idle);
            // Each row reads as the owner's short name, a colon and the backstory title.
            foreach (string row in new[] { "Alice: farm child", "Robert: street kid", "Alice: mechanic", "Robert: medic" })
                Assert.Contains(row, Widgets.Drawn);
            Assert.Equal(2, Widgets.Drawn.Count(l => l == Keyed("ColonistMerger_Dialog_Backstory_Random")));
            // Tooltips give the title, a colon and the description with the pawn's name in it.
            Assert.Contains("street kid: Robert lived by wits alone.", TooltipHandler.Tips);
            Assert.Contains(Keyed("ColonistMerger_Dialog_Backstory_TooltipRandom"), TooltipHandler.Tips);

            // Robert's childhood and Alice's adulthood are picked, so the hybrid mixes the two
            // pawns.
            Click("Robert: street kid");
            Click("Alice: mechanic");
            Click(Keyed("ColonistMerger_Dialog_Backstory_Confirm"));
            TickUntilIdle();
            Pawn hybrid = Hybrid;
            Assert.Equal("StreetKid", hybrid.story.Childhood.defName);
            Assert.Equal("Mechanic", hybrid.story.Adulthood.defName);
            // The street kid's intellectual disable is cleared on the hybrid.
            Assert.False(hybrid.skills.GetSkill(Named<SkillDef>("Intellectual")).TotallyDisabled);
        }

        [Fact]
        public void MergeRunDropsGearWalksHoldsAndCountsDown480Ticks()
        {
            Start();
            Pawn a = Colonist("Alice", 5), b = Colonist("Robert", 7);
            Merge(a, b);
            // Confirming alone, with no tick yet, makes both pawns drop what they wear and wield:
            // six items, apparel and the pistol, with the apparel at z 7 or less, near where the
            // pawns stood at z 5 and not at the merger at z 15.
            Assert.Empty(a.apparel.WornApparel);
            Assert.Null(b.equipment.Primary);
            Assert.Equal(6, TestMap.listerThings.AllThings.Count(t => t is Apparel || t.def.defName == "Gun_Pistol"));
            Assert.True(TestMap.listerThings.AllThings.OfType<Apparel>().All(t => t.Position.z <= 7));

            TickUntilCountdown();
            // Once the countdown starts, the first pick stands one cell east of the merger and the
            // second two cells east.
            Assert.Equal(Merger.Position + new IntVec3(1, 0, 0), a.Position);
            Assert.Equal(Merger.Position + new IntVec3(2, 0, 0), b.Position);
            // The tick that began the countdown, these 478 and the next one make 480; the pawns
            // wait alive until the last.
            Tick(478);
            Assert.Equal(JobDefOf.Wait, a.CurJob.def);
            Assert.True(a.Spawned && !a.Dead);
            Tick(1);
            Assert.True(a.Dead && b.Dead);
            Assert.True(Idle);
        }

        [Fact]
        public void MergeResultIsOneHybridBlendedFromBothAndTheOriginalsAreGone()
        {
            Start();
            // Ages 30 and 45 average 37.5, which reads as 37 whole years on the hybrid.
            Pawn a = Colonist("Alice", 5, "Smith", age: 30), b = Colonist("Robert", 7, "Baker", age: 45);
            a.genes.AddGene(Named<GeneDef>("Robust"), xenogene: false);
            b.genes.AddGene(Named<GeneDef>("NightVision"), xenogene: false);
            var parentGenes = a.genes.GenesListForReading.Concat(b.genes.GenesListForReading).Select(g => g.def).ToList();
            var parentTraits = a.story.traits.allTraits.Concat(b.story.traits.allTraits).Select(t => t.def).ToList();
            var xenotypes = new[] { a.genes.Xenotype, b.genes.Xenotype };
            Pawn hybrid = MergeAndGetHybrid(a, b);

            Assert.Equal("Aliert", ((NameTriple)hybrid.Name).First);
            Assert.Equal(37, hybrid.ageTracker.AgeBiologicalYears);
            Assert.Contains(hybrid.genes.Xenotype, xenotypes);
            var endogenes = hybrid.genes.GenesListForReading.Where(g => !g.xenogene).ToList();
            Assert.NotEmpty(endogenes);
            // Every endogene of the hybrid comes from one of the parents; xenogenes are not
            // checked.
            Assert.All(endogenes, g => Assert.Contains(g.def, parentGenes));
            Assert.InRange(hybrid.story.traits.allTraits.Count, 1, 2);
            Assert.All(hybrid.story.traits.allTraits, t => Assert.Contains(t.def, parentTraits));
            Assert.Equal(new[] { Dissonance }, hybrid.health.hediffSet.hediffs.Select(h => h.def));
            Assert.Empty(hybrid.apparel.WornApparel);
            Assert.Null(hybrid.equipment.Primary);
            Assert.Equal(Faction.OfPlayer, hybrid.Faction);
            // The hybrid appears one cell west of the merger, on the side opposite the waiting
            // pawns.
            Assert.Equal(Merger.Position + new IntVec3(-1, 0, 0), hybrid.Position);

            Assert.True(a.Dead && b.Dead && !a.Spawned && !b.Spawned);
            // Both originals leave no corpse; the merge also logs the heatwave def and sends a
            // solar flare letter.
            Assert.Empty(TestMap.listerThings.AllThings.OfType<Corpse>());
            Assert.Contains(Log.Messages, m => m.Contains("Vaporize_Heatwave"));
            Assert.Contains(Find.LetterStack.LettersListForReading, l => l.label == "solar flare");
            Assert.True(Idle);
            Assert.Equal(-250f, Merger.GetComp<CompPowerTrader>().PowerOutput);
        }

        [Fact]
        public void PrisonerHybridEscapesOnlyToANonPlayerFaction()
        {
            var pirates = new Faction("Pirates");
            // Both cases run in one test, each after its own Start: a prisoner from a faction and
            // a prisoner with none.
            foreach (bool hasFaction in new[] { true, false })
            {
                Start();
                // An escape chance of 1 makes the escape certain whenever it can happen.
                ColonistMergerMod.Settings.prisonerEscapeChance = 1f;
                Pawn a = Colonist("Alice", 5);
                // Alice holds a title from the pirates, so the title is expected gone when the
                // hybrid escapes and kept when it stays.
                a.royalty.SetTitle(pirates, Named<RoyalTitleDef>("Knight"));
                Pawn hybrid = MergeAndGetHybrid(a, Prisoner("Robert", 7, hasFaction ? pirates : null));

                // With no home faction, the hybrid stays with the player: no exit lord and no
                // escape letter.
                Assert.Equal(hasFaction ? pirates : Faction.OfPlayer, hybrid.Faction);
                Assert.Equal(hasFaction, TestMap.lords.Any(l => l.LordJob is LordJob_ExitMapBest && l.ownedPawns.Contains(hybrid)));
                Assert.Equal(hasFaction, Find.LetterStack.LettersListForReading.Any(l =>
                    l.label == Keyed("ColonistMerger_Letter_HybridEscapes_Title") && l.text.Contains(hybrid.LabelShort)));
                Assert.Equal(hasFaction, hybrid.royalty.AllTitlesForReading.Count == 0);
            }
        }

        [Fact]
        public void CandidatesLeaveOutUnfitPawnsAndFollowTheSettings()
        {
            Start();
            Pawn fit = Colonist("Alice", 5);
            // Each unfit pawn fails on one reason only: downed, dissonant, in a mental state, or
            // dead.
            Colonist("Downed", 6).health.Downed = true;
            Colonist("Dissonant", 7).health.AddHediff(Dissonance);
            Colonist("Broken", 8).MentalState = new MentalState();
            Pawn pregnant = Colonist("Pregnant", 9);
            pregnant.health.AddHediff(ColonistMergerDefOf.PregnantHuman);
            Pawn prisoner = Prisoner("Cleo", 10, new Faction("Pirates"));
            Colonist("Dead", 11).Kill(null);

            // Under the defaults, pregnant pawns are left out and the prisoner is in; the order is
            // that of spawning.
            Assert.Equal(new[] { fit, prisoner }, Building_ColonistCombiner.GetMergeCandidates(TestMap));
            ColonistMergerMod.Settings.rejectPregnant = false;
            ColonistMergerMod.Settings.allowPrisoners = false;
            Assert.Equal(new[] { fit, pregnant }, Building_ColonistCombiner.GetMergeCandidates(TestMap));
            // A null map gives an empty list rather than an error.
            Assert.Empty(Building_ColonistCombiner.GetMergeCandidates(null));
        }

        [Fact]
        public void SavedMidMergeTheLoadedMergerResumesAndCompletes()
        {
            Start();
            Pawn a = Colonist("Alice", 5), b = Colonist("Robert", 7);
            Merge(a, b);
            Tick(20);
            // Saved 20 ticks into the run, then destroyed and loaded back from the saved data.
            var saved = TestMap.SaveThing(Merger);
            Merger.Destroy();
            Merger = (Building_ColonistCombiner)TestMap.LoadThing(saved);
            // Power is turned on again for the loaded building, as Start did for the first one.
            Merger.GetComp<CompPowerTrader>().PowerOn = true;
            // The loaded merger is still mid-run and carries on to the hybrid.
            Assert.False(Idle);
            TickUntilIdle();
            Assert.True(a.Dead && b.Dead);
            Assert.NotNull(Hybrid);
        }
    }
}
