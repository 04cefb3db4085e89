/*
 * Parameterised tests of the rules a merge applies: the hybrid's first name, skill merging under
 * each mode, carrying over a royal title and bionics, and the two ways a run is canceled. Each
 * case sets its pawns and settings after Start, runs a full merge through Host and then reads the
 * hybrid or the received messages.
 */
using System.Linq;
using RimWorld;
using Verse;
using Xunit;
using static CombineColonistsMod.Tests.Host;

namespace CombineColonistsMod.Tests
{
    /// <summary>The rules that the merge rests on, each reached through a merge run by the building.</summary>
    public class RuleTests
    {
        [Theory]
        [InlineData("Alice", "Robert", "Aliert")] // three letters of each, already clean
        [InlineData("Brr", "Str", "Baa")]         // no vowel: an "a" goes in, then the consonant run collapses
        [InlineData("Anna", "Ella", "Ao")]        // the run "Annll" collapses and the equal ends change to "o"
        [InlineData("Ab", "Cd", "AbaCd")]         // short names whole; gibberish rebuilt with an "a" between
        public void HybridFirstNameFollowsTheNameRules(string first1, string first2, string expected)
        {
            Start();
            Pawn hybrid = MergeAndGetHybrid(Colonist(first1, 5), Colonist(first2, 7));
            Assert.Equal(expected, ((NameTriple)hybrid.Name).First);
        }

        [Theory]
        [InlineData(SkillMergeMode.SumXp, 5, 500f, 5, 1500f, 7, 4000f)]    // 15500 + 16500 XP pooled
        [InlineData(SkillMergeMode.MaxLevel, 5, 500f, 5, 1500f, 5, 1000f)] // higher level, mean progress
        [InlineData(SkillMergeMode.SumXp, 20, 0f, 20, 500f, 20, 0f)]      // capped at the top level
        public void SkillsMergeByTheChosenModeAndKeepTheHigherPassion(SkillMergeMode mode, int levelA, float xpA, int levelB, float xpB, int level, float xp)
        {
            Start();
            ColonistMergerMod.Settings.skillMergeMode = mode;
            SkillDef cooking = Named<SkillDef>("Cooking");
            Pawn a = Colonist("Alice", 5), b = Colonist("Robert", 7);
            // Only the second pawn has a passion, so the major passion on the result can only come
            // from keeping the higher one.
            SetSkill(a.skills.GetSkill(cooking), levelA, xpA, Passion.None);
            SetSkill(b.skills.GetSkill(cooking), levelB, xpB, Passion.Major);
            SkillRecord merged = MergeAndGetHybrid(a, b).skills.GetSkill(cooking);
            Assert.Equal(level, merged.Level);
            // The XP toward the next level is compared exactly, so no rounding may creep in.
            Assert.Equal(xp, merged.xpSinceLastLevel);
            Assert.Equal(Passion.Major, merged.passion);
        }

        private static void SetSkill(SkillRecord skill, int level, float xp, Passion passion)
        {
            skill.Level = level;
            skill.xpSinceLastLevel = xp;
            skill.passion = passion;
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TitleWithHigherSeniorityAndBionicsCarryOverOnlyWhenTheSettingsAllow(bool allowed)
        {
            Start();
            // One flag drives both settings, so each case checks both carry-overs on or both off.
            ColonistMergerMod.Settings.transferTitle = allowed;
            ColonistMergerMod.Settings.rescueBionics = allowed;
            var empire = new Faction("Empire");
            Pawn a = Colonist("Alice", 5), b = Colonist("Robert", 7);
            // Both titles come from the same faction; only the knight title, the higher one, is
            // expected on the hybrid.
            a.royalty.SetTitle(empire, Named<RoyalTitleDef>("Squire"));
            b.royalty.SetTitle(empire, Named<RoyalTitleDef>("Knight"));
            b.health.AddHediff(Named<HediffDef>("BionicArm"));
            Pawn hybrid = MergeAndGetHybrid(a, b);

            Assert.Equal(allowed ? new[] { "Knight" } : new string[0], hybrid.royalty.AllTitlesForReading.Select(t => t.def.defName));
            // A rescued arm is dropped as an item within two cells of the merger in both x and z.
            var arms = TestMap.listerThings.AllThings.Where(t => t.def.defName == "BionicArm").ToList();
            Assert.Equal(allowed ? 1 : 0, arms.Count);
            Assert.All(arms, arm => Assert.InRange(System.Math.Max(System.Math.Abs(arm.Position.x - Merger.Position.x), System.Math.Abs(arm.Position.z - Merger.Position.z)), 0, 2));
        }

        [Fact]
        public void MergeIsCanceledByPowerLossAndByTheMovementTimeout()
        {
            Start();
            Merge(Colonist("Alice", 5), Colonist("Robert", 7));
            Tick(10);
            // Power is cut 10 ticks into the run: the next tick cancels, with the power-lost
            // message first.
            Merger.GetComp<CompPowerTrader>().PowerOn = false;
            Tick(1);
            Assert.Equal(new[] { "PowerLost", "Canceled" }.Select(k => Keyed("ColonistMerger_Msg_" + k)), Messages.Received);
            Assert.True(Idle);

            // A second Start clears the messages of the first case.
            Start();
            Pawn a = Colonist("Alice", 5);
            Merge(a, Colonist("Robert", 7));
            // A downed pawn cannot walk to the merger, so the run waits out the movement limit.
            a.health.Downed = true;
            Tick(99999);
            Assert.False(Idle);
            // Still running after 99,999 ticks and canceled within the next two, so the limit ends
            // the run on tick 100,000 or 100,001.
            Tick(2);
            Assert.Equal(new[] { "TooLong", "Canceled" }.Select(k => Keyed("ColonistMerger_Msg_" + k)), Messages.Received);
            Assert.True(Idle);
        }
    }
}
