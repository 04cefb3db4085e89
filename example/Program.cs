// The start: does the game's part through the stand-in in stubs/ (load the mod, make a map, place and power the building,
// click its command and dialog, tick) and prints what one merge leaves behind.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RimWorld;
using Verse;

namespace CombineColonistsMod.Example
{
    public static class Program
    {
        /// <summary>
        /// Registers a click on the button with this label, then draws the window stack twice so
        /// that the open dialogs are drawn after the click.
        /// </summary>
        private static void Click(string label)
        {
            Widgets.Click(label);
            Find.WindowStack.Draw();
            Find.WindowStack.Draw();
        }

        public static int Main(string[] args)
        {
            // Walks up from the build folder, one parent at a time, until it finds a folder that
            // holds About/About.xml, and takes that folder as the mod's root.
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "About", "About.xml"))) root = Path.GetDirectoryName(root.TrimEnd('/', '\\'));
            // Single() requires the loaded assemblies to define exactly one non-abstract Mod
            // subclass, and the cast requires it to be ColonistMergerMod; otherwise Main throws
            // here.
            var mod = (ColonistMergerMod)LoadedModManager.LoadMod(root).Single();
            Console.WriteLine($"Loaded {mod.Content.Name}; settings page: {mod.SettingsCategory()}");

            var map = new Map();
            // With two or more arguments they become the colonists' names. With fewer, the names
            // fall back to Alice and Robert, so a lone argument is ignored.
            string[] names = args.Length >= 2 ? args : new[] { "Alice", "Robert" };
            var colonists = new List<Pawn>();
            for (int i = 0; i < names.Length; i++)
            {
                Pawn pawn = PawnGenerator.GeneratePawn(PawnKindDefOf.Colonist, Faction.OfPlayer);
                // Keeps the generated last name and uses the given name as both first name and
                // nick, so LabelShort is exactly that name when the dialog clicks below look it
                // up.
                pawn.Name = new NameTriple(names[i], names[i], ((NameTriple)pawn.Name).Last);
                // Colonists stand two cells apart on row z = 6: index 0 at (4,0,6), index 1 at
                // (6,0,6), and so on.
                colonists.Add((Pawn)GenSpawn.Spawn(pawn, new IntVec3(4 + 2 * i, 0, 6), map));
            }

            ThingDef def = DefDatabase<ThingDef>.GetNamedSilentFail("ColonistCombiner");
            var cell = new IntVec3(15, 0, 15);
            // Main exits with 1 when the combiner def cannot be placed at (15,0,15).
            if (!GenConstruct.CanPlaceAt(def, cell, map).Accepted) return 1;
            var building = (Building)GenSpawn.Spawn(ThingMaker.MakeThing(def), cell, map);
            building.GetComp<CompPowerTrader>().PowerOn = true;
            // Checks a second spot five cells further along z only to print the refusal reason;
            // nothing is spawned there.
            Console.WriteLine($"A second merger is refused: {GenConstruct.CanPlaceAt(def, cell + new IntVec3(0, 0, 5), map).Reason}");

            string mergeLabel = "ColonistMerger_Command_Merge".Translate();
            // The click on the merge command is registered before the gizmo grid is drawn, so the
            // command is drawn with that click pending.
            Widgets.Click(mergeLabel);
            GizmoGridDrawer.DrawGizmoGrid(building.GetGizmos());
            string select = "ColonistMerger_Dialog_Selection_Select".Translate();
            // Each colonist is chosen by clicking Select and then the colonist's short name. Only
            // the first two colonists are chosen, even when more names were given.
            Click(select);
            Click(colonists[0].LabelShort);
            Click(select);
            Click(colonists[1].LabelShort);
            Click("ColonistMerger_Dialog_Selection_Confirm".Translate());

            // Ticks until the building offers the merge command again, which is printed as the
            // merger being idle. The loop stops after 200000 ticks, so a merge that never finishes
            // still ends it.
            int ticks = 0;
            while (!building.GetGizmos().OfType<Command>().Any(c => c.defaultLabel == mergeLabel) && ticks < 200000)
            {
                Find.TickManager.DoSingleTick();
                ticks++;
            }
            Console.WriteLine($"Ticks until the merger was idle: {ticks}");
            Messages.Received.ForEach(m => Console.WriteLine($"Message: {m}"));
            Find.LetterStack.LettersListForReading.ForEach(l => Console.WriteLine($"Letter: {l.label}: {l.text}"));

            // Every spawned pawn that is not one of the generated colonists is reported as a
            // hybrid. All colonists are excluded by Except, whether or not they are still spawned.
            foreach (Pawn hybrid in map.mapPawns.AllPawnsSpawned.Except(colonists))
            {
                Console.WriteLine($"Hybrid: {hybrid.Name.ToStringFull}, {hybrid.ageTracker.AgeBiologicalYears} years, faction {hybrid.Faction?.Name}");
                Console.WriteLine($"  Childhood: {hybrid.story.Childhood?.title}; adulthood: {hybrid.story.Adulthood?.title}");
                Console.WriteLine("  Skills: " + string.Join(", ", hybrid.skills.skills.Select(s => $"{s.def.label} {s.Level} ({s.passion})")));
                Console.WriteLine("  Traits: " + string.Join(", ", hybrid.story.traits.allTraits.Select(t => t.Label)));
                Console.WriteLine("  Hediffs: " + string.Join(", ", hybrid.health.hediffSet.hediffs.Select(h => h.def.label)));
            }
            // Lists every thing still on the map with its cell, which shows what the merge left
            // behind.
            Console.WriteLine("Left on the map: " + string.Join(", ", map.listerThings.AllThings.Select(t => $"{t.LabelShort} at {t.Position}")));
            return 0;
        }
    }
}
