/*
 * Sets up and drives the game for the tests. The static constructor runs once: it sends config
 * files to a temp folder, walks up from the test binaries to the folder holding About/About.xml,
 * loads that mod and keeps the errors logged meanwhile. Start resets what a test touches: saved
 * settings, the game, the random seed, the logs, the overlay flags on the shared def, the mod
 * instance, the map and, by default, a powered merger. The other helpers queue clicks and draw so
 * the mod's own UI code fires them, or tick until a merge reaches a given state; all of this state
 * is static and shared by every test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RimWorld;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CombineColonistsMod.Tests
{
    /// <summary>Does the game's part for the tests through the stand-in: loads the mod once, then a new game, mod instance, map and powered building per test.</summary>
    public static class Host
    {
        public static readonly ModContentPack Content;
        /// <summary>
        /// A copy taken right after loading, so errors logged later by tests are not in it.
        /// </summary>
        public static readonly List<string> LoadErrors;
        public static ColonistMergerMod MergerMod;
        public static Map TestMap;
        public static Building_ColonistCombiner Merger;

        static Host()
        {
            // Set before the mod loads, so saved settings land in a temp folder that Start can
            // wipe.
            GenFilePaths.ConfigFolderPath = Path.Combine(Path.GetTempPath(), "CombineColonistsTests");
            // Each step goes up one folder; the separator is trimmed first because
            // GetDirectoryName of a path ending in one only strips it. If no folder up the chain
            // holds About/About.xml, GetDirectoryName reaches null and Path.Combine throws.
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "About", "About.xml"))) root = Path.GetDirectoryName(root.TrimEnd('/', '\\'));
            Content = LoadedModManager.LoadMod(root).Single().Content;
            LoadErrors = Log.Errors.ToList();
        }

        public static ThingDef MergerDef => Named<ThingDef>("ColonistCombiner");
        public static T Named<T>(string defName) where T : Def => DefDatabase<T>.GetNamedSilentFail(defName);
        public static string Keyed(string key) => key.Translate();
        public static HediffDef Dissonance => ColonistMergerDefOf.SilkCircuit_ParadoxicalDissonance;

        public static void Start(bool withBuilding = true)
        {
            if (Directory.Exists(GenFilePaths.ConfigFolderPath)) Directory.Delete(GenFilePaths.ConfigFolderPath, true);
            Find.NewGame();
            UnityEngine.Random.InitState(7);
            Log.Messages.Clear();
            TooltipHandler.Tips.Clear();
            // The overlay properties live on the shared def, so flags left on by a previous test
            // must be cleared; TickUntilCountdown waits for ShouldDrawOverlay to turn on.
            var overlay = MergerDef.comps.OfType<CompProperties_OverlayEffect>().Single();
            overlay.ShouldDrawOverlay = overlay.GlowingRingEffect = false;
            MergerMod = new ColonistMergerMod(Content);
            TestMap = new Map();
            Merger = null;
            if (withBuilding)
            {
                Merger = (Building_ColonistCombiner)GenSpawn.Spawn(ThingMaker.MakeThing(MergerDef), new IntVec3(15, 0, 15), TestMap);
                Merger.GetComp<CompPowerTrader>().PowerOn = true;
            }
        }

        public static Pawn Colonist(string first, int x, string last = "Smith", int age = 30)
        {
            Pawn pawn = PawnGenerator.GeneratePawn(PawnKindDefOf.Colonist, Faction.OfPlayer);
            pawn.Name = new NameTriple(first, first, last);
            pawn.story.Childhood = Named<BackstoryDef>("Farmhand");
            pawn.story.Adulthood = Named<BackstoryDef>("Mechanic");
            // A year is 3,600,000 ticks, so age 30 gives 108,000,000; the long literal keeps large
            // ages from overflowing int.
            pawn.ageTracker.AgeBiologicalTicks = age * 3600000L;
            return (Pawn)GenSpawn.Spawn(pawn, new IntVec3(x, 0, 5), TestMap);
        }

        public static Pawn Prisoner(string first, int x, Faction home)
        {
            Pawn pawn = Colonist(first, x);
            pawn.SetFaction(home);
            pawn.guest.SetGuestStatus(Faction.OfPlayer, GuestStatus.Prisoner);
            return pawn;
        }

        public static string Label(Pawn p) => p.IsPrisoner ? "ColonistMerger_Dialog_Selection_PrisonerSuffix".Translate(p.LabelShort).ToString() : p.LabelShort;

        /// <summary>Queues a click on the label and draws two frames, so a window opened by the click is drawn too.</summary>
        public static void Click(string label)
        {
            Widgets.Click(label);
            Find.WindowStack.Draw();
            Find.WindowStack.Draw();
            // Fails the test if the label was never drawn, since the click would then stay queued.
            Assert.Empty(Widgets.Clicks);
        }

        public static Command MergerCommand => Merger.GetGizmos().OfType<Command>().Single();
        /// <summary>
        /// True while the gizmo carries the merge label; during a run the same gizmo cancels
        /// instead.
        /// </summary>
        public static bool Idle => MergerCommand.defaultLabel == Keyed("ColonistMerger_Command_Merge");

        public static void ChooseCommand()
        {
            // The queued click fires when the grid draws the gizmo with that label, so this both
            // starts and cancels a merge.
            Widgets.Click(MergerCommand.defaultLabel);
            GizmoGridDrawer.DrawGizmoGrid(Merger.GetGizmos());
            Assert.Empty(Widgets.Clicks);
        }

        public static void Pick(Pawn pawn)
        {
            Click(Keyed("ColonistMerger_Dialog_Selection_Select"));
            Click(Label(pawn));
        }

        public static void Merge(Pawn a, Pawn b)
        {
            ChooseCommand();
            Pick(a);
            Pick(b);
            Click(Keyed("ColonistMerger_Dialog_Selection_Confirm"));
        }

        public static void Tick(int ticks)
        {
            for (int i = 0; i < ticks; i++) Find.TickManager.DoSingleTick();
        }

        public static void TickUntilCountdown()
        {
            var overlay = MergerDef.comps.OfType<CompProperties_OverlayEffect>().Single();
            for (int i = 0; i < 5000 && !overlay.ShouldDrawOverlay; i++) Find.TickManager.DoSingleTick();
            Assert.True(overlay.ShouldDrawOverlay, "the countdown never began");
        }

        public static int TickUntilIdle()
        {
            // Returns 0 if already idle; if idle never comes, the failing check still increments,
            // so it returns 5001 without asserting.
            int ticks = 0;
            while (!Idle && ticks++ < 5000) Find.TickManager.DoSingleTick();
            return ticks;
        }

        /// <summary>
        /// Single throws unless exactly one spawned pawn carries the dissonance hediff.
        /// </summary>
        public static Pawn Hybrid => TestMap.mapPawns.AllPawnsSpawned.Single(p => p.health.hediffSet.HasHediff(Dissonance));

        public static Pawn MergeAndGetHybrid(Pawn a, Pawn b)
        {
            Merge(a, b);
            TickUntilIdle();
            return Hybrid;
        }
    }
}
