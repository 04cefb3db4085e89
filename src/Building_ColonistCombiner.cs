/*
 * Runs a machine that takes two chosen pawns, walks them to two cells beside the building, holds
 * them there, and after a countdown replaces them with one newly generated player pawn. The new
 * pawn's names, genes, xenotype, age, skills, passions, traits and royal title are drawn from both
 * originals. StartColonistCombination stores the pair and their chosen backstory def names and
 * orders them to move. Tick then moves through phases held in isCombining, monitoringColonists and
 * waitingForCombination: it cancels on power loss or timeout, starts the countdown once both pawns
 * stand on their cells, and calls CombineColonists when the countdown reaches zero.
 * CombineColonists builds the new pawn, kills and vanishes the originals, and may hand the result
 * to a prisoner's home faction with orders to leave the map; the static helpers decide which map
 * pawns are offered as candidates.
 */
using System;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using Verse.AI.Group;
using Verse.AI;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;


namespace CombineColonistsMod
{
    /// <summary>
    /// Merge state lives in the fields below: the pair and backstory names say what to merge, three
    /// flags mark the current phase, and two tick counters time the movement timeout and the
    /// countdown.
    /// </summary>
    public class Building_ColonistCombiner : Building
    {
        /// <summary>
        /// The two pawns being merged; set by StartColonistCombination and set back to null by both
        /// CancelCombination and the end of CombineColonists.
        /// </summary>
        private Pawn colonist1;
        private Pawn colonist2;
        /// <summary>
        /// True from StartColonistCombination until the merge finishes or is cancelled; Tick
        /// returns at once while it is false.
        /// </summary>
        private bool isCombining;
        /// <summary>
        /// Countdown in ticks, set to 480 by StartCombinationCountdown and decremented once per
        /// Tick while waitingForCombination is true.
        /// </summary>
        private int ticksRemaining;
        /// <summary>
        /// Marks the countdown phase; Tick clears it just before calling CombineColonists so the
        /// merge cannot run twice.
        /// </summary>
        private bool waitingForCombination;
        /// <summary>
        /// Set when both pawns stand on their cells; reset on start, on cancel and at the end of a
        /// merge.
        /// </summary>
        private bool bothColonistsArrived;
        /// <summary>
        /// Fetched in SpawnSetup; its overlay is switched on by StartCombinationCountdown and off
        /// on cancel and after merging.
        /// </summary>
        private CompOverlayEffect overlayComp;
        /// <summary>
        /// Fetched in SpawnSetup; Tick cancels the merge when it is missing or unpowered, and
        /// AdjustPowerConsumption writes its draw.
        /// </summary>
        private CompPowerTrader powerTraderComp;
        /// <summary>
        /// Game tick at which movement monitoring began; Tick cancels once more than 99999 ticks
        /// have passed since then.
        /// </summary>
        private int monitorStartTick;
        private bool monitoringColonists;
        /// <summary>
        /// Target cells at offsets (1,0,0) and (2,0,0) from Position; they are not saved, so
        /// StartMonitoring recomputes them, including after loading through SpawnSetup.
        /// </summary>
        private IntVec3 expectedPos1;
        private IntVec3 expectedPos2;

        /// <summary>
        /// Backstories are kept by defName so they save as plain strings; CombineColonists looks
        /// them up again and ignores names that no longer resolve.
        /// </summary>
        private string chosenChildhoodDefName;
        private string chosenAdulthoodDefName;

        // Sanitization constants
        private static readonly string[] ForbiddenSubstrings = new string[]
        {
            "kj", "mn", "pt", "gn", "tz", "xc", "zd", "qx", "zx", "vw", "bt", "hf", "xp", "vl", "mc",
            "fw", "dl", "wrt", "lw", "qd", "dt", "dn", "gj", "kn", "lm", "mt", "pf", "ps", "sm", "tm",
            "tw", "zn", "lk", "hj", "jh", "vb", "fk", "tk", "fq", "cj", "zb", "xg", "zq", "fj", "kr",
            "lx", "pz", "wd", "wz", "xn", "xr", "ql", "qr", "xz", "zz", "yk", "zc", "vh", "ml", "yl",
            "rir", "mf", "bd", "bs", "dg", "gf", "kc", "kp", "mb", "ndw", "ptl", "rh", "rtz", "tmn",
            "twd", "xv", "zg", "ae", "ai", "oe", "ue", "io", "eu", "ui", "ia", "ua", "uo", "ei", "iy",
            "oy", "ay", "ey", "aa", "ee", "uu", "ao", "au", "ea", "ii", "io", "ou", "oi", "yy"
        };

        /// <summary>
        /// Comps are fetched on every spawn, including after a load. If a saved merge was in
        /// progress and both pawn references came back, monitoring restarts, which rebuilds the
        /// expected cells and resets monitorStartTick to the current tick.
        /// </summary>
        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);
            overlayComp = GetComp<CompOverlayEffect>();
            powerTraderComp = GetComp<CompPowerTrader>();

            if (isCombining && colonist1 != null && colonist2 != null)
            {
                StartMonitoring();
            }
        }

        /// <summary>
        /// Pawns are saved as references, so they resolve to pawns saved elsewhere in the game; the
        /// expected positions are not written because SpawnSetup rebuilds them.
        /// </summary>
        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_References.Look(ref colonist1, "colonist1");
            Scribe_References.Look(ref colonist2, "colonist2");
            Scribe_Values.Look(ref isCombining, "isCombining", false);
            Scribe_Values.Look(ref waitingForCombination, "waitingForCombination", false);
            Scribe_Values.Look(ref bothColonistsArrived, "bothColonistsArrived", false);
            Scribe_Values.Look(ref ticksRemaining, "ticksRemaining", 0);
            Scribe_Values.Look(ref monitoringColonists, "monitoringColonists", false);
            Scribe_Values.Look(ref monitorStartTick, "monitorStartTick", 0);
            Scribe_Values.Look(ref chosenChildhoodDefName, "chosenChildhoodDefName", null);
            Scribe_Values.Look(ref chosenAdulthoodDefName, "chosenAdulthoodDefName", null);
        }

        /// <summary>
        /// Starts the movement phase and its timeout clock; the cell offsets here must stay equal
        /// to the ones StartColonistCombination sends the pawns to, since Tick compares positions
        /// against these.
        /// </summary>
        private void StartMonitoring()
        {
            monitorStartTick = Find.TickManager.TicksGame;
            monitoringColonists = true;
            expectedPos1 = Position + new IntVec3(1, 0, 0);
            expectedPos2 = Position + new IntVec3(2, 0, 0);
        }

        /// <summary>
        /// A negative PowerOutput is a draw from the grid: true sets a draw of 2000, false a draw
        /// of 250. Without a power comp nothing changes.
        /// </summary>
        private void AdjustPowerConsumption(bool increase)
        {
            if (this.powerTraderComp == null)
            {
                return;
            }

            if (increase)
            {
                this.powerTraderComp.PowerOutput = -2000f;
            }
            else
            {
                this.powerTraderComp.PowerOutput = -250f;
            }
        }

        /// <summary>
        /// Returns true if a colonist is immune to the combiner machine due to having the Paradoxical Dissonance hediff.
        /// </summary>
        public static bool HasParadoxicalDissonance(Pawn pawn)
        {
            // The null-conditional chain gives null for a missing pawn, health tracker or hediff
            // set, and comparing with true turns that into false.
            return pawn?.health?.hediffSet?.HasHediff(ColonistMergerDefOf.SilkCircuit_ParadoxicalDissonance) == true;
        }

        /// <summary>
        /// Returns true if a colonist is unable to be merged because they are currently in a mental state.
        /// </summary>
        public static bool HasActiveMentalState(Pawn pawn)
        {
            // A null pawn also gives false, because the null-conditional makes the comparison null
            // != null.
            return pawn?.MentalState != null;
        }

        /// <summary>
        /// Returns a list of all colonists that can be used for merging, obeying mod system rules.
        /// </summary>
        public static IEnumerable<Pawn> GetMergeCandidates(Map map)
        {
            // A missing map or pawn list yields an empty sequence rather than null, so callers can
            // enumerate the result directly.
            if (map?.mapPawns == null)
            {
                return Enumerable.Empty<Pawn>();
            }

            // Read user settings for which pawn types are mergeable
            bool rejectPregnant = ColonistMergerMod.Settings?.rejectPregnant ?? true;
            // Both settings fall back to true when settings are missing, so pregnant pawns are
            // then rejected and prisoners are allowed.
            bool allowPrisoners = ColonistMergerMod.Settings?.allowPrisoners ?? true;

            // Free colonists always form the base set and prisoners of the colony are appended
            // only when allowed. The returned filter is lazy: it is evaluated each time the result
            // is enumerated, so it reflects pawn state at that moment.
            IEnumerable<Pawn> combined = map.mapPawns.FreeColonists;

            // Optionally include prisoners
            if (allowPrisoners)
            {
                combined = combined.Concat(map.mapPawns.PrisonersOfColony);
            }

            // Filter the combined set
            return combined.Where(p =>
                p != null
                && !p.Downed
                && !p.Dead
                && !HasParadoxicalDissonance(p)
                && !HasActiveMentalState(p)
                && (!rejectPregnant || !IsPregnant(p))
            );
        }

        /// <summary>
        /// Returns true if a pawn is pregnant.
        /// </summary>
        public static bool IsPregnant(Pawn pawn)
        {
            // A pawn without a health tracker counts as not pregnant.
            if (pawn?.health == null) return false;
            HediffDef pregnancyHediffDef = ColonistMergerDefOf.PregnantHuman;
            // A missing pregnancy def also counts as not pregnant.
            return pregnancyHediffDef != null && pawn.health.hediffSet.HasHediff(pregnancyHediffDef);
        }

        private void OpenColonistSelectionMenu()
        {
            Find.WindowStack.Add(new Dialog_ColonistSelection(this));
        }

        /// <summary>
        /// Either pawn being null leaves all state untouched. Otherwise the phase flags are reset,
        /// the pair and backstory defNames are stored, both pawns are stripped of gear onto the
        /// ground, a Goto to each target cell is put at the front of each job queue, and monitoring
        /// starts. A queued job does not replace the current one; Tick enforces the walk by
        /// starting a Goto whenever a pawn is doing something else.
        /// </summary>
        public void StartColonistCombination(Pawn c1, Pawn c2, BackstoryDef childhood = null, BackstoryDef adulthood = null)
        {
            if (c1 == null || c2 == null)
            {
                return;
            }
            bothColonistsArrived = false;  // Reset the movement flag
            waitingForCombination = false; // Reset countdown flag
            colonist1 = c1;
            colonist2 = c2;
            chosenChildhoodDefName = childhood?.defName;
            chosenAdulthoodDefName = adulthood?.defName;
            isCombining = true;
            // Gear is dropped here, near where each pawn stands, before the walk, so it stays
            // behind instead of going onto the machine with them.
            StripAndDropInventory(colonist1);
            StripAndDropInventory(colonist2);
            // These offsets must match expectedPos1 and expectedPos2 in StartMonitoring, which
            // Tick uses to detect arrival.
            IntVec3 spotOne = Position + new IntVec3(1, 0, 0);
            IntVec3 spotTwo = Position + new IntVec3(2, 0, 0);
            Job moveJob1 = JobMaker.MakeJob(JobDefOf.Goto, spotOne);
            Job moveJob2 = JobMaker.MakeJob(JobDefOf.Goto, spotTwo);
            colonist1.jobs.jobQueue.EnqueueFirst(moveJob1);
            colonist2.jobs.jobQueue.EnqueueFirst(moveJob2);

            StartMonitoring();
        }

        /// <summary>
        /// Interrupts whatever job each pawn has, the Goto or the long Wait, then clears the pair,
        /// backstory names and phase flags, lowers the power draw and hides the overlay.
        /// monitoringColonists is left as it is; Tick ignores it while isCombining is false, and
        /// the next StartMonitoring overwrites it.
        /// </summary>
        private void CancelCombination()
        {
            if (colonist1 != null)
            {
                colonist1.jobs.EndCurrentJob(JobCondition.InterruptForced);
            }
            if (colonist2 != null)
            {
                colonist2.jobs.EndCurrentJob(JobCondition.InterruptForced);
            }
            colonist1 = null;
            colonist2 = null;
            chosenChildhoodDefName = null;
            chosenAdulthoodDefName = null;
            isCombining = false;
            waitingForCombination = false;
            bothColonistsArrived = false;
            AdjustPowerConsumption(false);
            if (this.overlayComp != null)
            {
                this.overlayComp.Props.ShouldDrawOverlay = false;
            }
            Messages.Message("ColonistMerger_Msg_Canceled".Translate(), MessageTypeDefOf.NegativeEvent);
        }

        /// <summary>
        /// Each collection is copied with ToList before items are removed, so the loops never walk
        /// a collection they are changing. Apparel, inventory and the primary weapon are spawned
        /// near the pawn's position, and the out result of each drop is discarded.
        /// </summary>
        private void StripAndDropInventory(Pawn pawn)
        {
            if (pawn == null)
            {
                return;
            }
            var apparel = pawn.apparel?.WornApparel?.ToList();
            if (apparel != null)
            {
                foreach (var item in apparel)
                {
                    pawn.apparel.Remove(item);
                    GenDrop.TryDropSpawn(item, pawn.Position, pawn.Map, ThingPlaceMode.Near, out var _);
                }
            }
            var items = pawn.inventory?.innerContainer?.ToList();
            if (items != null)
            {
                foreach (var item in items)
                {
                    pawn.inventory.innerContainer.Remove(item);
                    GenDrop.TryDropSpawn(item, pawn.Position, pawn.Map, ThingPlaceMode.Near, out var _);
                }
            }
            if (pawn.equipment?.Primary != null)
            {
                var weapon = pawn.equipment.Primary;
                pawn.equipment.Remove(weapon);
                GenDrop.TryDropSpawn(weapon, pawn.Position, pawn.Map, ThingPlaceMode.Near, out var _);
            }
        }

        /// <summary>
        /// Joins the first three letters of one name to the last three of the other and cleans the
        /// result. Example: "Alice" and "Robert" give "Ali" + "ert" = "Aliert", which already has
        /// vowels, no run of four non-vowels and different first and last letters, so it is
        /// returned as "Aliert".
        /// </summary>
        private string GenerateHybridName(string name1, string name2)
        {
            string hybridName;
            int attempts = 0;
            do
            {
                // Names shorter than three characters are used whole.
                string part1 = name1.Length >= 3 ? name1.Substring(0, 3) : name1;
                string part2 = name2.Length >= 3 ? name2.Substring(name2.Length - 3) : name2;
                hybridName = part1 + part2;
                hybridName = EnsureVowelPresence(hybridName);
                hybridName = RemoveExcessiveConsonants(hybridName);
                hybridName = EnsureStartEndDifferentiation(hybridName);
                hybridName = CapitalizeFirstLetter(hybridName);
                // When the cleaned name has no lowercase vowel, or still holds four non-vowels in
                // a row, it is rebuilt from the raw parts with an "a" between them; that rebuilt
                // form skips the cleanup and capitalization steps.
                if (IsGibberish(hybridName))
                {
                    hybridName = part1 + "a" + part2;
                }
                // Up to 11 passes run while the result contains a listed sequence; after that the
                // last result is returned as it is.
                attempts++;
            }
            while (attempts <= 10 && ContainsForbiddenCombination(hybridName));
            return hybridName;
        }

        private bool ContainsForbiddenCombination(string name)
        {
            // The name is lowercased before matching, so case does not matter, and a match
            // anywhere in the name counts.
            return ForbiddenSubstrings.Any(forbidden => name.ToLower().Contains(forbidden));
        }

        /// <summary>
        /// Vowels are matched after lowercasing, so an uppercase vowel counts. When none is found
        /// an "a" goes in after the first character, e.g. "Brz" becomes "Barz".
        /// </summary>
        private string EnsureVowelPresence(string name)
        {
            char[] vowels = { 'a', 'e', 'i', 'o', 'u' };
            if (!name.Any(c => vowels.Contains(char.ToLower(c))))
            {
                name = name.Insert(1, "a");
            }
            return name;
        }

        private string RemoveExcessiveConsonants(string name)
        {
            // The character class is case-sensitive, so uppercase vowels count as non-vowels here.
            // Example: "Hirschberg" has the run "rschb" between "i" and "e", which collapses to
            // one "a", giving "Hiaerg".
            return Regex.Replace(name, @"[^aeiou]{4,}", // Only targets 4+ consonants
                match => "a");                          // Replace the exact matched sequence with 'a'
        }

        private string CapitalizeFirstLetter(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            // Only the first character is uppercased and the rest is forced to lowercase, so
            // "mcDONALD" becomes "Mcdonald".
            return char.ToUpper(name[0]) + name.Substring(1).ToLower();
        }

        private string EnsureStartEndDifferentiation(string name)
        {
            // Compares the first and last characters case-sensitively; when equal the last is
            // replaced with "o", e.g. "abca" becomes "abco". One-character names are left alone.
            if (name.Length > 1 && name[0] == name[name.Length - 1])
            {
                name = name.Substring(0, name.Length - 1) + "o";
            }
            return name;
        }

        private bool IsGibberish(string name)
        {
            char[] vowels = { 'a', 'e', 'i', 'o', 'u' };
            // Unlike EnsureVowelPresence, this check is case-sensitive: only lowercase vowels
            // count, so "Brst" or "ABC" are both judged gibberish.
            return !name.Any(c => vowels.Contains(c)) || Regex.IsMatch(name, @"[^aeiou]{4,}");
        }

        private bool IsConsonant(char c)
        {
            // Any character that is not a vowel after lowercasing counts as a consonant, including
            // digits and punctuation.
            return !("aeiou".Contains(char.ToLower(c))); // anything not vowel is a consonant
        }

        // Last‑name generator: joins syllables of both names and appends a suffix when short.
        private string GenerateHybridLastName(string lastName1, string lastName2)
        {
            // Example: "Smith" and "Baker" give "Sm" from the front of one and "r" from the end of
            // the other, so "Smr"; a random vowel such as "o" makes "Somr", and a suffix such as
            // "ton" makes "Somrton". Because the vowel and suffix are drawn at random, the same
            // inputs can give different last names.
            string hybrid;
            int attempts = 0;

            do
            {
                // ---------- 1) build core from syllables / truncations ----------
                string part1 = GetSyllable(lastName1, isFirst: true);   // start of A
                // GetSyllable returns the first or last vowel-free piece, so the vowels between
                // pieces are lost here; the next steps put one back.
                string part2 = GetSyllable(lastName2, isFirst: false);  // end   of B
                hybrid = part1 + part2;

                // force a vowel at index‑1 (second letter)
                hybrid = EnsureSecondLetterVowel(hybrid);

                // make sure there is at least one vowel somewhere
                hybrid = EnsureVowelPresence(hybrid);

                // cut consonant clusters > 3
                hybrid = RemoveExcessiveConsonants(hybrid);

                hybrid = CapitalizeFirstLetter(hybrid);

                // ---------- 2) stretch it out ----------
                // Names shorter than 20 characters always get a suffix; longer ones sometimes.
                string[] appendages = { "son", "er", "ford", "ton", "man", "ley", "burg", "well", "wood" };
                // Random.value above 0.8 gives a name of 20 or more characters about a one-in-five
                // chance of a suffix.
                if (hybrid.Length < 20 || UnityEngine.Random.value > 0.8f)
                {
                    // Unity's int Range excludes its upper bound, so any of the nine suffixes can
                    // be picked.
                    hybrid += appendages[UnityEngine.Random.Range(0, appendages.Length)];
                }

                // Up to 11 passes run while the result holds a listed sequence; each pass redraws
                // the inserted vowel and the suffix, so a retry can change the result.
                attempts++;
            }
            while (attempts <= 10 && ContainsForbiddenCombination(hybrid));

            return hybrid;
        }

        // ensures cut begins C‑V  (so “Sopp” is SO‑PP, “Suress” is SU‑RESS)
        private string EnsureSecondLetterVowel(string name)
        {
            // Names shorter than two characters come back unchanged.
            if (name.Length < 2) return name;

            char[] vowels = { 'a', 'e', 'i', 'o', 'u' };
            // The check lowercases, so an uppercase vowel in second place also passes. Example:
            // "Smr" with "o" drawn becomes "Somr".
            if (!vowels.Contains(char.ToLower(name[1])))
            {
                char insertVowel = vowels[UnityEngine.Random.Range(0, vowels.Length)];
                name = name[0] + insertVowel.ToString() + name.Substring(1);
            }
            return name;
        }

        // tiny syllable helper ===============================================
        private string GetSyllable(string name, bool isFirst)
        {
            // Splitting is case-sensitive, so a capital leading vowel stays inside a piece:
            // "Anderson" splits into "And", "rs" and "n".
            if (name.Length <= 3) return name;         // already short

            // split on vowels
            string[] syllables = name.Split(new[] { 'a', 'e', 'i', 'o', 'u' }, StringSplitOptions.RemoveEmptyEntries);
            // Only a name made entirely of lowercase vowels leaves no pieces; it then falls back
            // to its first two characters when first, or three when last.
            if (syllables.Length == 0) return name.Substring(0, isFirst ? 2 : 3);

            // Example: "Smith" splits into "Sm" and "th", giving "Sm" as first and "th" as last;
            // "Johnson" gives "J" and "n".
            return isFirst ? syllables[0] : syllables[syllables.Length - 1];
        }

        /// <summary>
        /// Builds a nickname from the blended first and last names, mostly choosing a word that
        /// starts with the first name's initial and otherwise a chunk of the names with a
        /// decoration.
        /// </summary>
        private string GenerateHybridNickname(string firstName, string lastName)
        {
            /*----------------------------------------------------------------
             * 1) Build a pool of “raw” candidates from the generated names.
             *---------------------------------------------------------------*/
            List<string> candidates = new List<string>();

            // chunks
            if (firstName.Length >= 4) candidates.Add(firstName.Substring(0, 4));
            // Each name adds its first four letters only when it is at least four long.
            if (lastName.Length >= 4) candidates.Add(lastName.Substring(0, 4));

            // mashups
            if (firstName.Length >= 3 && lastName.Length >= 3)
            {
                // Example: "Aliert" and "Somrton" give "Al" + "on" = "Alon", alongside the chunks
                // "Alie" and "Somr".
                string combo = firstName.Substring(0, 2) + lastName.Substring(lastName.Length - 2);
                candidates.Add(combo);
            }

            // suffix decorations
            string[] suffixes = { "y", "o", "ster", "inator", "boi", "ski", "tron" };
            // The ToList copy lets the loop add to candidates while walking the original entries,
            // so each base gets exactly one suffixed twin and the pool doubles, e.g. from three
            // entries to six.
            foreach (string basePart in candidates.ToList())
            {
                candidates.Add(basePart + suffixes[UnityEngine.Random.Range(0, suffixes.Length)]);
            }

            /*----------------------------------------------------------------
             * 2) 65 %: pick a Brits‑roast nickname whose first‑letter matches.
             *---------------------------------------------------------------*/
            char firstLetter = char.ToUpper(firstName[0]);

            // Keyed by the uppercase letters A to Z; a first letter outside that set, such as a
            // digit or an accented letter, finds no key and always uses the candidate pool. The
            // dictionary is built anew on each call.
            var britsDict = new Dictionary<char, string[]>
            {
                ['A'] = new[] { "Afterthought", "Asshat", "Avarice", "Abomination", "Angel", "Apple", "Ace", "Astronaut", "Anchor", "Antelope", "Apricot", "Avalanche", "Aroma", "Alphabet", "Arcade", "Asylum" },
                ['B'] = new[] { "Botox", "Buzzkill", "Bystander", "Bumwipe", "Buffoon", "Ballbag", "Balloon", "Bungalow", "Broccoli", "Buffalo", "Blueprint", "Banjo", "Biscuit", "Blizzard", "Bassoon" },
                ['C'] = new[] { "Cloutchaser", "Cockroach", "Cynic", "Cretin", "Chode", "Cockwomble", "Caterpillar", "Chandelier", "Cactus", "Cinnamon", "Crossword", "Camouflage", "Cathedral", "Cockpit", "Cobalt", "Cupcake" },
                ['D'] = new[] { "Debtor", "Deficit", "Doomsayer", "Dumbass", "Dipshit", "Dingus", "Daffodil", "Domino", "Dandelion", "Dumpling", "Drizzle", "Dragonfly", "Dashboard", "Diploma", "Dynamite" },
                ['E'] = new[] { "Ego-trip", "Erratum", "Excess", "Egghead", "Eunuch", "Egomaniac", "Escalator", "Elk", "Eucalyptus", "Echo", "Emerald", "Envelope", "Eclipse", "Elbow", "Espresso", "Eclair" },
                ['F'] = new[] { "Foreclosure", "Faux-pas", "Freeloader", "Fucknugget", "Fartknocker", "Fungus", "Fountain", "Flamingo", "Fortress", "Fiddle", "Falcon", "Filament", "Fossil", "Freckle", "Foliage", "Firefly" },
                ['G'] = new[] { "Ghosted", "Glutton", "Gaslighter", "Gobshite", "Goon", "Gormless", "Gazebo", "Guacamole", "Gargoyle", "Glacier", "Galaxy", "Gondola", "Goblin", "Gumdrop", "Glowworm", "Goldie" },
                ['H'] = new[] { "Has-been", "Heathen", "Hedgefund", "Halfwit", "Hagfish", "Horseface", "Hammock", "Hedgehog", "Halibut", "Harpoon", "Horoscope", "Honeycomb", "Hooligan", "Hickory", "Hurricane", "Hatchet" },
                ['I'] = new[] { "Idle-hands", "Inertia", "Imposter", "Idiot", "Imbecile", "Incel", "Igloo", "Iris", "Iceberg", "Illusion", "Ivory", "Incubator", "Inkwell", "Isotope", "Icicle", "Icing" },
                ['J'] = new[] { "Judas", "Jaundice", "Jackal", "Jackass", "Jizzstain", "Jerkoff", "Jalapeño", "Jigsaw", "Jellyfish", "Juniper", "Jukebox", "Joystick", "Journal", "Javelin", "Jackpot", "Joy", "Junebug" },
                ['K'] = new[] { "Kept-man", "Killjoy", "Kink", "Knobhead", "Knuckle-dragger", "Kumquat", "Kaleidoscope", "Kayak", "Kerosene", "Knapsack", "Kookaburra", "Kimono", "Kazoo", "Krypton", "Kettle" },
                ['L'] = new[] { "Lame-duck", "Lush", "Leech", "Lummox", "Lardass", "Limpdick", "Labyrinth", "Lollipop", "Lemur", "Locomotive", "Lagoon", "Lantern", "Licorice", "Larynx", "Lilac", "Lava" },
                ['M'] = new[] { "Microdose", "Monetized", "Malady", "Maggot", "Meathead", "Mope", "Marmalade", "Marionette", "Mongoose", "Masquerade", "Mitten", "Mosaic", "Moose", "Monsoon", "Mustache", "Mangrove" },
                ['N'] = new[] { "Narc", "Net-loss", "Needy", "Nitwit", "Numpty", "Neanderthal", "Nebula", "Nachos", "Narwhal", "Nightingale", "Ninja", "Nitrogen", "Nook", "Nutmeg", "Nomad" },
                ['O'] = new[] { "Overhead", "Omission", "Outage", "Oaf", "Oxygen-thief", "Orifice", "Octopus", "Oregano", "Omelet", "Opal", "Orangutan", "Oasis", "Orb", "Orchestra", "Overcoat", "Ocelot" },
                ['P'] = new[] { "Papito", "Patent", "Pariah", "Prick", "Pissant", "Pustule", "Platypus", "Popcorn", "Parachute", "Pavilion", "Penguin", "Pistachio", "Papaya", "Prism", "Polka", "Pumpkin", "Peanut", "Precious" },
                ['Q'] = new[] { "Quagmire", "Quant", "Quack", "Quim", "Quisling", "Quasar", "Quiche", "Quiver", "Quartz", "Quilt", "Quokka", "Quinoa", "Queue", "Quest", "Quadrant" },
                ['R'] = new[] { "Redacted", "Regret", "Rogue", "Rascal", "Rimjob", "Reject", "Rhombus", "Raspberry", "Revolver", "Raven", "Rucksack", "Ricochet", "Rutabaga", "Relic", "Roulette", "Rambler", "Rosebud", "Rainbow" },
                ['S'] = new[] { "Softboi", "Scumbag", "Sellout", "Shitstain", "Simpleton", "Scrote", "Saxophone", "Sandcastle", "Salamander", "Silhouette", "Snorkel", "Symphony", "Scorpion", "Slingshot", "Sunflower", "Spatula" },
                ['T'] = new[] { "Thirst-trap", "Taxman", "Trustfund", "Twat", "Troglodyte", "Taint", "Telescope", "Tangerine", "Tricycle", "Topiary", "Toucan", "Tarantula", "Tapestry", "Turnip", "Tornado", "Tambourine" },
                ['U'] = new[] { "Underdraft", "Usurper", "Unwanted", "Useless", "Urchin", "Unfuckable", "Ukulele", "Unicorn", "Unicycle", "Utopia", "Urn", "Underpass", "Ultraviolet", "Umpire" },
                ['V'] = new[] { "Vulture", "Vanity", "Vex", "Vermin", "Vacant", "Vagabond", "Volcano", "Violin", "Vulture", "Vineyard", "Vortex", "Visor", "Vixen", "Varnish" },
                ['W'] = new[] { "Washed", "Whitecollar", "Wretch", "Wanker", "Wasteoid", "Weasel", "Watermelon", "Warthog", "Whalebone", "Windmill", "Wallpaper", "Wasabi", "Wizard", "Waffle", "Wigwam" },
                ['X'] = new[] { "Xerox", "X-rated", "Xenomorph", "Xylophone", "X-ray", "Xenon", "Xylem", "Xiphoid", "Xenophobia", "Xylotomy", "Xerus", "Xanthan" },
                ['Y'] = new[] { "Yawner", "Yuppie", "Yearning", "Yokel", "Yeti", "Yogurt", "Yacht", "Yodel", "Yucca", "Yawn", "Yellowjacket", "Yolk", "Yearbook", "Yule" },
                ['Z'] = new[] { "Zoomer", "Zeitgeist", "Zero", "Zitface", "Zygote", "Zeppelin", "Zucchini", "Ziggurat", "Zodiac", "Zipper", "Zombie", "Zircon", "Zebra", "Zamboni" }
            };

            string finalNick;
            int safeguard = 0;
            do
            {
                // Each pass draws again: a 0.65 chance of a list word for the initial, otherwise a
                // random candidate, or firstName when the pool is empty.
                if (britsDict.ContainsKey(firstLetter) && UnityEngine.Random.value < 0.65f)
                {
                    var shame = britsDict[firstLetter];
                    finalNick = shame[UnityEngine.Random.Range(0, shame.Length)];
                }
                else
                {
                    // fallback ⇒ generic candidate pool
                    finalNick = candidates.Count > 0
                                    ? candidates[UnityEngine.Random.Range(0, candidates.Count)]
                                    : firstName;
                }

                // Up to 10 passes run while the pick holds a listed sequence; the last pick is
                // returned even if it still does.
                safeguard++;
            } while (ContainsForbiddenCombination(finalNick) && safeguard < 10);   // final safety‑net

            return finalNick;
        }

        /// <summary>
        /// Does the merge in a fixed order: decide escape, generate the new pawn and copy
        /// backstories, names, genes, xenotype, age, skills, traits and title from the originals,
        /// then destroy the originals, spawn the hybrid and reset the building. Everything read
        /// from the originals must come before KillPawn. Returns at once if either pawn is missing.
        /// </summary>
        private void CombineColonists()
        {
            if (colonist1 == null || colonist2 == null)
                return;

            // Prisoner check:
            bool isC1Prisoner = colonist1.IsPrisoner;
            bool isC2Prisoner = colonist2.IsPrisoner;
            // Home factions are read now because the escape branch needs them after the originals
            // are gone.
            Faction c1Faction = colonist1.HomeFaction;
            Faction c2Faction = colonist2.HomeFaction;
            bool shouldEscape = false;
            Faction escapeFaction = null;

            // The escape chance is rolled only when at least one of the pair is a prisoner;
            // settings default it to 0.3.
            if (isC1Prisoner || isC2Prisoner)
            {
                // Use mod settings for escape chance (default to 30% if not set)
                float escapeChance = ColonistMergerMod.Settings?.prisonerEscapeChance ?? 0.3f;

                if (Rand.Chance(escapeChance))
                {
                    // Escape logic: prefer a non-player faction, fallback to null if both are player or don't exist
                    if (isC1Prisoner && isC2Prisoner)
                    {
                        // When both are prisoners a coin flip decides whose home faction the
                        // hybrid may flee to.
                        escapeFaction = Rand.Bool ? c1Faction : c2Faction;
                    }
                    else if (isC1Prisoner)
                    {
                        escapeFaction = c1Faction;
                    }
                    else
                    {
                        escapeFaction = c2Faction;
                    }

                    // An escape needs a real non-player faction; a null or player faction leaves
                    // shouldEscape false even after a successful roll.
                    if (escapeFaction != null && escapeFaction != Faction.OfPlayer)
                    {
                        shouldEscape = true;
                    }
                    else
                    {
                        // Don't make a hybrid escape on the player faction; skip escape in such cases
                        shouldEscape = false;
                    }
                }
            }

            // Sets ticksRemaining and waitingForCombination again and turns the overlay on; the
            // flags are cleared and the overlay hidden again at the end of this method.
            StartCombinationCountdown();

            // The new pawn starts as a freshly generated player colonist; the following steps
            // overwrite its backstories, names, genes, age, skills, traits, conditions and gear.
            Pawn newColonist = PawnGenerator.GeneratePawn(PawnKindDefOf.Colonist, Faction.OfPlayer);
            if (!string.IsNullOrEmpty(chosenChildhoodDefName))
            {
                // GetNamedSilentFail gives null for an unknown defName, and then the generated
                // backstory stays.
                var childhood = DefDatabase<BackstoryDef>.GetNamedSilentFail(chosenChildhoodDefName);
                if (childhood != null)
                    newColonist.story.Childhood = childhood;
            }
            if (!string.IsNullOrEmpty(chosenAdulthoodDefName))
            {
                var adulthood = DefDatabase<BackstoryDef>.GetNamedSilentFail(chosenAdulthoodDefName);
                if (adulthood != null)
                    newColonist.story.Adulthood = adulthood;
            }

            // turn off work‑type disables
            FieldInfo fiDisabled = typeof(Pawn_StoryTracker).GetField(
                "disabledWorkTags", BindingFlags.NonPublic | BindingFlags.Instance);
            // Clears the story tracker's private disabled-work-tags field through reflection,
            // setting it to no tags; if the field is not found the step is skipped.
            if (fiDisabled != null)
            {
                fiDisabled.SetValue(newColonist.story, WorkTags.None);
            }

            NameTriple name1 = colonist1.Name as NameTriple;
            NameTriple name2 = colonist2.Name as NameTriple;

            // NameTriple parts are preferred; a pawn with another name type, or an empty part,
            // falls back to ToStringShort for the first name and to the first name itself for the
            // last name.
            string first1 = !string.IsNullOrEmpty(name1?.First) ? name1.First : colonist1.Name.ToStringShort;
            string last1 = !string.IsNullOrEmpty(name1?.Last) ? name1.Last : first1;
            string first2 = !string.IsNullOrEmpty(name2?.First) ? name2.First : colonist2.Name.ToStringShort;
            string last2 = !string.IsNullOrEmpty(name2?.Last) ? name2.Last : first2;

            string newFirstName = GenerateHybridName(first1, first2);
            string newLastName = GenerateHybridLastName(last1, last2);
            // The nickname is built from the blended names, not from the originals.
            string newNickname = GenerateHybridNickname(newFirstName, newLastName);
            string finalNick;
            // 70 % of the time, use the full nickname; 20 % go abstract; 10 % fallback
            float r = UnityEngine.Random.value;
            // If r is below 0.7 but the nickname is gibberish, r is still below 0.9, so the first
            // name becomes the nickname; the last name is used only when r is 0.9 or more.
            if (r < 0.7f && !IsGibberish(newNickname))
                finalNick = newNickname;
            else if (r < 0.9f)
                finalNick = newFirstName;
            else
                finalNick = newLastName;

            // NameTriple takes the first name, nickname and last name in that order.
            newColonist.Name = new NameTriple(newFirstName, finalNick, newLastName);
            // Genes are merged before the xenotype is chosen; both read from the originals while
            // they are still alive.
            AssignRandomGenes(newColonist, colonist1, colonist2);
            AssignRandomXenotype(newColonist, colonist1, colonist2);

            // set the merged pawn’s age as the average of the two originals
            int averageYears = (colonist1.ageTracker.AgeBiologicalYears +
                                colonist2.ageTracker.AgeBiologicalYears) / 2;
            // Example: 30 and 45 years give 75 / 2 = 37 by integer division, so 37 × 3,600,000 =
            // 133,200,000 ticks.
            newColonist.ageTracker.AgeBiologicalTicks = averageYears * 3600000; // 60 000 ticks per day × 60 days per year = 3 600 000 ticks per year
            // Chronological age is set equal to biological, so the hybrid has no extra
            // chronological years.
            newColonist.ageTracker.AgeChronologicalTicks = newColonist.ageTracker.AgeBiologicalTicks;

            // cumulative (true) vs best‑of (false)
            bool cumulative = (ColonistMergerMod.Settings?.skillMergeMode ?? SkillMergeMode.SumXp) ==
                              SkillMergeMode.SumXp;

            // Missing settings fall back to Cumulative. Every skill def is visited, and each one
            // reads the same skill from both originals.
            foreach (SkillDef skillDef in DefDatabase<SkillDef>.AllDefs)
            {
                SkillRecord targetSkill = newColonist.skills.GetSkill(skillDef);
                SkillRecord skillA = colonist1.skills.GetSkill(skillDef);
                SkillRecord skillB = colonist2.skills.GetSkill(skillDef);

                // Skills the new pawn cannot use at all get neither XP nor passion.
                if (targetSkill.TotallyDisabled)
                    continue;

                if (cumulative)
                {
                    // Both pawns' total XP is pooled and spent again level by level, so two
                    // mid-level skills can add up to a level above either, capped at
                    // SkillRecord.MaxLevel.
                    float totalXp = GetTotalXp(skillA) + GetTotalXp(skillB);
                    ApplyTotalXp(targetSkill, totalXp);
                }
                else
                {
                    // Best-of takes the higher level; progress toward the next level is the mean
                    // of both records, with a missing record counting as zero. A totally disabled
                    // source counts as level 0, but its xpSinceLastLevel still enters the mean.
                    int lvA = (skillA == null || skillA.TotallyDisabled) ? 0 : skillA.Level;
                    int lvB = (skillB == null || skillB.TotallyDisabled) ? 0 : skillB.Level;
                    targetSkill.Level = Mathf.Max(lvA, lvB);
                    targetSkill.xpSinceLastLevel =
                        ((skillA?.xpSinceLastLevel ?? 0f) + (skillB?.xpSinceLastLevel ?? 0f)) / 2f;
                }

                // Passion is the higher of the two compared as integers and cast back, so one
                // passionate original is enough.
                targetSkill.passion = (Passion)Mathf.Max(
                    skillA != null ? (int)skillA.passion : 0,
                    skillB != null ? (int)skillB.passion : 0);
            }

            // Runs after the skill loop, and the traits picked here replace all of the generated
            // pawn's traits.
            AssignRandomTraits(newColonist, colonist1, colonist2);

            // ------------------------------------------------------------
            // Wipe *all* conditions and give the hybrid only the Paradox
            // ------------------------------------------------------------
            RemoveAllHediffsExcept(newColonist, ColonistMergerDefOf.SilkCircuit_ParadoxicalDissonance);
            // Every other generated condition is removed first and then this def is added, so
            // HasParadoxicalDissonance holds for the hybrid and GetMergeCandidates leaves it out
            // of later merges.
            newColonist.health.AddHediff(ColonistMergerDefOf.SilkCircuit_ParadoxicalDissonance);

            // Destroys the generated pawn's own starting gear so the hybrid spawns with nothing;
            // the originals' gear was already dropped by StartColonistCombination.
            RemoveAllItems(newColonist);
            if (ColonistMergerMod.Settings?.rescueBionics ?? true)
            {
                // Bionics are dropped before KillPawn removes the originals' bodies, and the items
                // land near the building. The setting defaults to true.
                RescueBionics(colonist1);
                RescueBionics(colonist2);
            }

            if (!shouldEscape)
            {
                // An escaping hybrid gets no title; the setting defaults to true.
                if (ColonistMergerMod.Settings?.transferTitle ?? true)
                {
                    TransferHighestTitle(newColonist, colonist1, colonist2);
                }
            }
            // The originals are destroyed only after every value above has been read from them.
            KillPawn(colonist1);
            KillPawn(colonist2);
            AdjustPowerConsumption(false);
            // The hybrid spawns one cell in -x from Position, on the other side from the two cells
            // the originals stood on.
            IntVec3 spawnPosition = Position + new IntVec3(-1, 0, 0);
            GenSpawn.Spawn(newColonist, spawnPosition, Map);

            if (shouldEscape)
            {
                // Set the new pawn's faction to the escaping prisoner's home faction
                newColonist.SetFaction(escapeFaction);
                // Assign a LordJob so they exit the map instead of being immediately detained
                LordMaker.MakeNewLord(escapeFaction, new LordJob_ExitMapBest(), Map, new List<Pawn> { newColonist });

                Find.LetterStack.ReceiveLetter(
                    "ColonistMerger_Letter_HybridEscapes_Title".Translate(),
                    "ColonistMerger_Letter_HybridEscapes_Body".Translate(newColonist.LabelShort),
                    LetterDefOf.NegativeEvent,
                    newColonist);
            }

            // Add vaporization effect
            Effecter vaporizationEffect = ColonistMergerDefOf.Vaporize_Heatwave.Spawn();
            // The effecter is spawned, triggered once on the new pawn and cleaned up straight
            // away, making it a one-shot effect.
            vaporizationEffect.Trigger(newColonist, newColonist);
            vaporizationEffect.Cleanup();

            // Add solar flare effect
            IncidentParms parms = new IncidentParms
            {
                target = Map
            };
            // The SolarFlare incident's worker runs against this map after every merge; whether it
            // succeeds is not checked.
            ColonistMergerDefOf.SolarFlare.Worker.TryExecute(parms);

            // Turn off the overlay
            if (this.overlayComp != null)
            {
                // Also undoes the overlay that the countdown turned on, including the second time
                // it was set at the start of this method.
                this.overlayComp.Props.ShouldDrawOverlay = false;
            }

            // Clearing the pair and flags returns the building to idle, so Tick stops at its
            // isCombining check and a new merge can start.
            colonist1 = null;
            colonist2 = null;
            chosenChildhoodDefName = null;
            chosenAdulthoodDefName = null;
            isCombining = false;
            waitingForCombination = false;
            bothColonistsArrived = false;
        }

        private void AssignRandomXenotype(Pawn newColonist, Pawn c1, Pawn c2)
        {
            // The xenotype is changed only when both originals have one; otherwise the generated
            // pawn keeps its own. A coin flip chooses which parent's xenotype is used.
            if (c1.genes?.Xenotype != null && c2.genes?.Xenotype != null)
            {
                XenotypeDef chosenXenotype = Rand.Bool ? c1.genes.Xenotype : c2.genes.Xenotype;
                newColonist.genes.SetXenotype(chosenXenotype);
            }
        }
        /// <summary>
        /// Pools the distinct gene defs of both originals and adds a random subset to the new pawn.
        /// If neither original has genes, nothing is added.
        /// </summary>
        private void AssignRandomGenes(Pawn newColonist, Pawn c1, Pawn c2)
        {
            if (newColonist.genes == null)
            {
                newColonist.genes = new Pawn_GeneTracker(newColonist);
            }

            List<GeneDef> availableGenes = new List<GeneDef>();
            if (c1.genes != null)
            {
                availableGenes.AddRange(c1.genes.GenesListForReading.Select(g => g.def));
            }

            if (c2.genes != null)
            {
                availableGenes.AddRange(c2.genes.GenesListForReading.Select(g => g.def));
            }

            if (availableGenes.Count == 0)
            {
                return;
            }

            availableGenes = availableGenes.Distinct().ToList();
            // Unity's int Range excludes its maximum, so the count runs from 1 to the number of
            // distinct defs. Example: 6 and 5 genes with 2 shared give 9 distinct defs and between
            // 1 and 9 picks.
            int numberOfGenes = UnityEngine.Random.Range(1, availableGenes.Count + 1);

            // Sorting by a fresh random key shuffles the list before the first numberOfGenes are
            // taken; they go in as endogenes, added to whatever the generated pawn already
            // carries.
            foreach (var gene in availableGenes.OrderBy(_ => Rand.Value).Take(numberOfGenes).ToList())
            {
                newColonist.genes.AddGene(gene, xenogene: false);
            }
        }

        /// <summary>
        /// Null or already dead pawns are skipped. A heavy execution cut is tried first, Kill is
        /// called if the pawn survives it, and any corpse is then vanished so no body remains.
        /// </summary>
        private void KillPawn(Pawn pawn)
        {
            if (pawn == null || pawn.Dead)
            {
                return;
            }
            pawn.TakeDamage(new DamageInfo(DamageDefOf.ExecutionCut, 9999, 9999, -1f, null, null, null, DamageInfo.SourceCategory.ThingOrUnknown, pawn, true, true));
            if (!pawn.Dead)
            {
                pawn.Kill(null, null);
            }
            if (pawn.Corpse != null)
            {
                pawn.Corpse.Destroy(DestroyMode.Vanish);
            }
        }

        /// <summary>
        /// Destroys rather than drops: used on the freshly generated hybrid so it spawns without
        /// generated gear. Each collection is copied with ToList before removal.
        /// </summary>
        private void RemoveAllItems(Pawn pawn)
        {
            if (pawn == null) return;

            // Remove worn apparel
            if (pawn.apparel?.WornApparel != null)
            {
                foreach (var apparel in pawn.apparel.WornApparel.ToList())
                {
                    pawn.apparel.Remove(apparel);
                    apparel.Destroy(DestroyMode.Vanish);
                }
            }

            // Remove carried inventory items
            if (pawn.inventory?.innerContainer != null)
            {
                foreach (var item in pawn.inventory.innerContainer.ToList())
                {
                    pawn.inventory.innerContainer.Remove(item);
                    item.Destroy(DestroyMode.Vanish);
                }
            }

            // Remove primary equipped weapon (like a gun)
            if (pawn.equipment?.Primary != null)
            {
                var weapon = pawn.equipment.Primary;
                pawn.equipment.Remove(weapon);
                weapon.Destroy(DestroyMode.Vanish);
            }
        }

        /// <summary>
        /// A level-L skill's XP is the thresholds for levels 0 through L−1 added up, plus
        /// xpSinceLastLevel. Missing or totally disabled records count as 0.
        /// </summary>
        private static float GetTotalXp(SkillRecord skill)
        {
            if (skill == null || skill.TotallyDisabled)
                return 0f;

            float xp = skill.xpSinceLastLevel;

            // add all prerequisite XP-to-next-level thresholds
            for (int lvl = 0; lvl < skill.Level; lvl++)
                xp += SkillRecord.XpRequiredToLevelUpFrom(lvl);

            return xp;
        }

        /// <summary>
        /// Walks up from level 0, subtracting each threshold while enough XP remains; the remainder
        /// becomes progress toward the next level. At MaxLevel progress is set to 0, and any XP
        /// beyond the last threshold is dropped.
        /// </summary>
        private static void ApplyTotalXp(SkillRecord skill, float totalXp)
        {
            int lvl = 0;
            while (lvl < SkillRecord.MaxLevel)
            {
                float req = SkillRecord.XpRequiredToLevelUpFrom(lvl);
                if (totalXp < req)
                    break;          // stop here

                totalXp -= req;
                lvl++;
            }

            skill.Level = lvl;
            skill.xpSinceLastLevel = lvl >= SkillRecord.MaxLevel ? 0f : totalXp;
        }

        /// <summary>
        /// Colonist2's title wins only with strictly greater seniority, so ties keep colonist1's. A
        /// royalty tracker is created if the hybrid lacks one, and the title is set for the faction
        /// that granted it, with quest updates and letters off.
        /// </summary>
        private void TransferHighestTitle(Pawn newColonist, Pawn c1, Pawn c2)
        {
            RoyalTitle t1 = HighestTitle(c1);
            RoyalTitle t2 = HighestTitle(c2);
            if (t2 != null && (t1 == null || t2.def.seniority > t1.def.seniority))
            {
                t1 = t2;
            }
            if (t1 == null)
            {
                return;
            }
            if (newColonist.royalty == null)
            {
                newColonist.royalty = new Pawn_RoyaltyTracker(newColonist);
            }
            // Use the 5-argument overload
            newColonist.royalty.SetTitle(
                t1.faction,   // royal faction
                t1.def,       // RoyalTitleDef
                changeSilent: false,
                updateQuests: false,
                sendLetter: false
            );
        }

        /// <summary>
        /// Returns null when the pawn has no royalty tracker or no titles; otherwise the title with
        /// the highest seniority.
        /// </summary>
        private static RoyalTitle HighestTitle(Pawn pawn)
        {
            if (pawn?.royalty == null)
            {
                return null;
            }
            return pawn.royalty?.AllTitlesForReading
                       ?.OrderByDescending(t => t.def.seniority)
                       .FirstOrDefault();
        }

        /// <summary>
        /// Drops one item per added body part that names a spawnThingOnRemoved def, at the
        /// building's position rather than the pawn's. The pawn itself is not changed here.
        /// </summary>
        private void RescueBionics(Pawn pawn)
        {
            if (pawn?.health?.hediffSet == null)
            {
                return;
            }
            foreach (Hediff_AddedPart part in pawn.health.hediffSet.hediffs.OfType<Hediff_AddedPart>()
                                                     .Where(h => h.def?.spawnThingOnRemoved != null).ToList())
            {
                GenDrop.TryDropSpawn(ThingMaker.MakeThing(part.def.spawnThingOnRemoved), Position,
                Map, ThingPlaceMode.Near, out var _);
            }
        }

        /// <summary>
        /// Removes all hediffs from <paramref name="pawn"/> *except* the
        /// one supplied in <paramref name="allowedHediff"/>.
        /// </summary>
        private void RemoveAllHediffsExcept(Pawn pawn, HediffDef allowedHediff)
        {
            if (pawn == null || pawn.health == null)
                return;

            // Hediffs of allowedHediff are kept; the list is copied with ToList before removing.
            foreach (Hediff h in pawn.health.hediffSet.hediffs
                                               .Where(h => h.def != allowedHediff)
                                               .ToList())      // copy because we modify while iterating
            {
                pawn.health.RemoveHediff(h);
            }
        }

        /// <summary>
        /// At most two traits are picked at random from both originals' traits, one per def. All
        /// of the new pawn's generated traits are removed first, then fresh Trait objects copy each
        /// chosen def, degree and ScenForced. If neither original has any traits, the generated
        /// ones stay.
        /// </summary>
        private void AssignRandomTraits(Pawn newColonist, Pawn c1, Pawn c2)
        {
            List<Trait> traitPool = new List<Trait>();
            traitPool.AddRange(c1.story.traits.allTraits);
            traitPool.AddRange(c2.story.traits.allTraits);
            if (traitPool.Count == 0)
            {
                return;
            }
            traitPool = traitPool.GroupBy(t => t.def).Select(g => g.First()).ToList();
            List<Trait> selectedTraits = traitPool.OrderBy(_ => Rand.Value).Take(2).ToList();
            foreach (Trait t in newColonist.story.traits.allTraits.ToList())
            {
                newColonist.story.traits.RemoveTrait(t, false);
            }
            foreach (Trait t in selectedTraits)
            {
                newColonist.story.traits.GainTrait(new Trait(t.def, t.Degree, t.ScenForced), false);
            }
        }

        /// <summary>
        /// Each tick runs up to three phases in order: the power check, the movement phase while
        /// monitoringColonists is true, and the countdown while waitingForCombination is true.
        /// Arrival and the first countdown decrement happen in the same tick.
        /// </summary>
        protected override void Tick()
        {
            base.Tick();

            // 1) Bail quickly if we're not in “combining” mode at all.
            if (!isCombining) return;

            // 2) Check power
            if (powerTraderComp == null || !powerTraderComp.PowerOn)
            {
                // Power loss cancels at any phase, including during the countdown;
                // CancelCombination lowers the draw again, so the extra call here changes nothing.
                Messages.Message("ColonistMerger_Msg_PowerLost".Translate(), MessageTypeDefOf.NegativeEvent);
                AdjustPowerConsumption(false);
                CancelCombination();
                return;
            }

            // 3) If monitoringColonists == true, check timeouts & positions
            if (monitoringColonists)
            {
                // Has it been too long?
                if (Find.TickManager.TicksGame - monitorStartTick > 99999)
                {
                    // Only the movement phase times out: once more than 99999 ticks have passed
                    // since StartMonitoring, the merge is cancelled.
                    Messages.Message("ColonistMerger_Msg_TooLong".Translate(), MessageTypeDefOf.RejectInput);
                    CancelCombination();
                    monitoringColonists = false;
                    return;
                }

                // Hold colonist1 on its spot once there; otherwise keep sending it there
                if (colonist1?.Position == expectedPos1 && !colonist1.Downed && !colonist1.Dead)
                {
                    // A pawn standing on its cell and able to act is held there by a long Wait,
                    // restarted whenever its job is anything else.
                    if (colonist1.CurJob == null || colonist1.CurJob.def != JobDefOf.Wait)
                    {
                        Job waitJob = JobMaker.MakeJob(JobDefOf.Wait, 99999);
                        colonist1.jobs.StartJob(waitJob, JobCondition.InterruptForced);
                    }

                    // Facing is set on every tick the pawn stands on its cell.
                    colonist1.Rotation = Rot4.South;
                }
                else if (colonist1 != null && colonist1.CurJob?.def != JobDefOf.Goto)
                {
                    // every time we’re *not* on spot1,
                    // ordering another Goto repairs the path on the very next tick.
                    Job fix = JobMaker.MakeJob(JobDefOf.Goto, expectedPos1);
                    // StartJob with InterruptForced replaces the current job at once, unlike the
                    // EnqueueFirst used when the merge starts.
                    colonist1.jobs.StartJob(fix, JobCondition.InterruptForced);
                }

                if (colonist2?.Position == expectedPos2 && !colonist2.Downed && !colonist2.Dead)
                {
                    if (colonist2.CurJob == null || colonist2.CurJob.def != JobDefOf.Wait)
                    {
                        Job waitJob = JobMaker.MakeJob(JobDefOf.Wait, 99999);
                        colonist2.jobs.StartJob(waitJob, JobCondition.InterruptForced);
                    }

                    colonist2.Rotation = Rot4.South;
                }
                else if (colonist2 != null && colonist2.CurJob?.def != JobDefOf.Goto)
                {
                    // same fix for colonist2
                    Job fix = JobMaker.MakeJob(JobDefOf.Goto, expectedPos2);
                    colonist2.jobs.StartJob(fix, JobCondition.InterruptForced);
                }

                // BOTH colonists have arrived
                if (colonist1?.Position == expectedPos1 && colonist2?.Position == expectedPos2)
                {
                    // Both pawns must stand on their cells in the same tick. Monitoring then
                    // stops, so neither the timeout nor the holding jobs run during the countdown.
                    bothColonistsArrived = true;
                    monitoringColonists = false; // stop scanning since movement is complete
                    StartCombinationCountdown();
                }
            }

            // 4) If waitingForCombination == true, decrement countdown & combine if ready
            if (waitingForCombination)
            {
                // A pawn that is gone, died or went down since it arrived can no longer be merged.
                if (colonist1 == null || colonist2 == null || colonist1.Dead || colonist1.Downed || colonist2.Dead || colonist2.Downed)
                {
                    CancelCombination();
                    return;
                }
                // Example: the countdown starts at 480 and is first decremented in the arrival
                // tick, so it reaches 0 and the merge runs on the 480th tick counting that one. A
                // countdown already at 0 is never decremented, so the merge would not run.
                if (ticksRemaining > 0)
                {
                    ticksRemaining--;
                    if (ticksRemaining <= 0)
                    {
                        waitingForCombination = false;
                        CombineColonists();
                    }
                }
            }
        }

        private void StartCombinationCountdown()
        {
            // Also turns the overlay on so the countdown shows on the building.
            ticksRemaining = 480;
            waitingForCombination = true;
            if (this.overlayComp != null)
            {
                this.overlayComp.Props.ShouldDrawOverlay = true;
            }
        }

        public override IEnumerable<Gizmo> GetGizmos()
        {
            // Passes the base building's gizmos through, then the merge command while idle or the
            // cancel command while a merge is under way.
            foreach (Gizmo gizmo in base.GetGizmos())
            {
                yield return gizmo;
            }
            if (!isCombining)
            {
                yield return new Command_Action
                {
                    defaultLabel = "ColonistMerger_Command_Merge".Translate(),
                    defaultDesc = "ColonistMerger_Command_MergeDesc".Translate(),
                    icon = ColonistMergerTextures.MergeIcon,
                    action = OpenColonistSelectionMenu
                };
            }
            else
            {
                yield return new Command_Action
                {
                    defaultLabel = "ColonistMerger_Command_Cancel".Translate(),
                    defaultDesc = "ColonistMerger_Command_CancelDesc".Translate(),
                    icon = ColonistMergerTextures.CancelIcon,
                    action = CancelCombination
                };
            }
        }
    }
}
