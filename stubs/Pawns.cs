// Stand-in of the game's API (Verse, RimWorld, Verse.AI, Verse.AI.Group): pawns and their trackers, jobs that walk and wait, the pawn generator, factions and lords.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse.AI;

namespace Verse
{
    public abstract class Name
    {
        public abstract string ToStringShort { get; }
        public abstract string ToStringFull { get; }
    }

    public class NameTriple : Name
    {
        public string First { get; }
        public string Nick { get; }
        public string Last { get; }
        public NameTriple(string first, string nick, string last) { First = first; Nick = nick; Last = last; }
        public override string ToStringShort => string.IsNullOrEmpty(Nick) ? First : Nick;
        /// <summary>
        /// This stub always puts the quoted nick between first and last name. The game leaves the
        /// nick out when it equals the first or last name, so a pawn made in example/Program.cs
        /// would print without the quotes there.
        /// </summary>
        public override string ToStringFull => $"{First} '{Nick}' {Last}";
    }

    public class Faction
    {
        public static Faction OfPlayer;
        public readonly string Name;
        public readonly bool IsPlayer;
        public Faction(string name, bool isPlayer = false) { Name = name; IsPlayer = isPlayer; }
    }

    public enum GuestStatus { Guest, Prisoner }

    public class Pawn_GuestTracker
    {
        public Faction HostFaction;
        public bool IsPrisoner;
        public void SetGuestStatus(Faction host, GuestStatus status)
        {
            HostFaction = host;
            IsPrisoner = status == GuestStatus.Prisoner;
        }
    }

    public class MentalState
    {
        public string label;
    }

    public class Pawn : ThingWithComps
    {
        public Name Name;
        private Faction faction;
        public Pawn_StoryTracker story;
        public Pawn_SkillTracker skills;
        public Pawn_AgeTracker ageTracker = new Pawn_AgeTracker();
        public Pawn_GeneTracker genes;
        public Pawn_RoyaltyTracker royalty;
        public Pawn_HealthTracker health;
        public Pawn_ApparelTracker apparel = new Pawn_ApparelTracker();
        public Pawn_InventoryTracker inventory = new Pawn_InventoryTracker();
        public Pawn_EquipmentTracker equipment = new Pawn_EquipmentTracker();
        public Pawn_JobTracker jobs;
        public Pawn_GuestTracker guest = new Pawn_GuestTracker();
        public MentalState MentalState { get; set; }
        public Corpse Corpse { get; private set; }

        public Pawn()
        {
            story = new Pawn_StoryTracker();
            skills = new Pawn_SkillTracker(this);
            genes = new Pawn_GeneTracker(this);
            royalty = new Pawn_RoyaltyTracker(this);
            health = new Pawn_HealthTracker(this);
            jobs = new Pawn_JobTracker(this);
        }

        public Faction Faction => faction;
        public Faction HomeFaction => faction;
        public bool IsPrisoner => guest.IsPrisoner;
        public bool Dead => health.Dead;
        public bool Downed => health.Downed;
        public Job CurJob => jobs.curJob;
        public override string LabelShort => Name?.ToStringShort ?? def.label;

        public void SetFaction(Faction newFaction) => faction = newFaction;

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);
            if (jobs.curJob == null) jobs.EndCurrentJob(JobCondition.None);
        }

        protected override void Tick()
        {
            if (!Dead) jobs.JobTrackerTick();
        }

        /// <summary>Damage wears health down: under 30 the pawn is downed, at 0 it dies.</summary>
        public void TakeDamage(DamageInfo dinfo)
        {
            // The game has no single hit-point pool for a pawn; its damage lands on body parts as
            // injuries. This hp counter of 100 and its thresholds of 30 and 0 exist only in this
            // stub.
            health.hp -= dinfo.Amount;
            if (health.hp <= 0f) Kill(dinfo);
            else if (health.hp < 30f) health.Downed = true;
        }

        /// <summary>A spawned pawn leaves a corpse on its cell.</summary>
        public void Kill(DamageInfo? dinfo, Hediff exactCulprit = null)
        {
            if (Dead) return;
            health.Dead = true;
            jobs.curJob = null;
            if (!Spawned) return;
            Map map = Map;
            DeSpawn();
            Corpse = (Corpse)ThingMaker.MakeThing(ThingDefOf.Corpse);
            Corpse.InnerPawn = this;
            GenSpawn.Spawn(Corpse, Position, map);
        }
    }

    public struct DamageInfo
    {
        public enum SourceCategory { ThingOrUnknown, Collapse }
        public DamageDef Def { get; }
        public float Amount { get; }

        /// <summary>
        /// Only def and amount are kept here. The game's DamageInfo also stores the other
        /// arguments, such as armor penetration, instigator, hit part and weapon.
        /// </summary>
        public DamageInfo(DamageDef def, float amount, float armorPenetration = 0f, float angle = -1f, Thing instigator = null,
            BodyPartRecord hitPart = null, ThingDef weapon = null, SourceCategory category = SourceCategory.ThingOrUnknown,
            Thing intendedTarget = null, bool instigatorGuilty = true, bool spawnFilth = true)
        {
            Def = def;
            Amount = amount;
        }
    }

    public class BodyPartRecord { }

    public class DamageWorker
    {
        public class DamageResult { }
    }

    public class Hediff
    {
        public HediffDef def;
        public Pawn pawn;
    }

    public class Hediff_AddedPart : Hediff { }

    public class HediffSet
    {
        public readonly List<Hediff> hediffs = new List<Hediff>();
        public bool HasHediff(HediffDef def) => hediffs.Any(h => h.def == def);
    }

    public class Pawn_HealthTracker
    {
        private readonly Pawn pawn;
        public readonly HediffSet hediffSet = new HediffSet();
        public bool Downed;
        public bool Dead;
        internal float hp = 100f;

        public Pawn_HealthTracker(Pawn pawn) { this.pawn = pawn; }

        public Hediff AddHediff(HediffDef def, BodyPartRecord part = null, DamageInfo? dinfo = null, DamageWorker.DamageResult result = null)
        {
            // The part, damage info and damage result are ignored in this stub. The game attaches
            // the hediff to the given body part.
            var hediff = (Hediff)System.Activator.CreateInstance(def.hediffClass);
            hediff.def = def;
            hediff.pawn = pawn;
            hediffSet.hediffs.Add(hediff);
            return hediff;
        }

        public void RemoveHediff(Hediff hediff) => hediffSet.hediffs.Remove(hediff);
    }

    public class Pawn_StoryTracker
    {
        private BackstoryDef childhood, adulthood;
        /// <summary>Cached from the backstories whenever one is set.</summary>
        private WorkTags disabledWorkTags;
        public readonly TraitSet traits = new TraitSet();

        public BackstoryDef Childhood { get => childhood; set { childhood = value; CacheDisabledWorkTags(); } }
        public BackstoryDef Adulthood { get => adulthood; set { adulthood = value; CacheDisabledWorkTags(); } }
        public WorkTags DisabledWorkTagsBackstoryAndTraits => disabledWorkTags;

        private void CacheDisabledWorkTags() =>
            disabledWorkTags = (childhood?.workDisables ?? WorkTags.None) | (adulthood?.workDisables ?? WorkTags.None);
    }

    public class Pawn_AgeTracker
    {
        public long AgeBiologicalTicks { get; set; }
        public long AgeChronologicalTicks { get; set; }
        public int AgeBiologicalYears => (int)(AgeBiologicalTicks / 3600000L);
    }

    public class Gene
    {
        public GeneDef def;
        public bool xenogene;
    }

    public class Pawn_GeneTracker
    {
        private readonly List<Gene> genes = new List<Gene>();
        public XenotypeDef Xenotype { get; private set; }
        public List<Gene> GenesListForReading => genes;

        public Pawn_GeneTracker(Pawn pawn) { }

        /// <summary>Takes the xenotype and the genes of it that the pawn lacks, as xenogenes.</summary>
        public void SetXenotype(XenotypeDef xenotype)
        {
            Xenotype = xenotype;
            foreach (GeneDef def in xenotype.genes.Where(d => !genes.Any(g => g.def == d)))
                AddGene(def, xenogene: true);
        }

        public Gene AddGene(GeneDef geneDef, bool xenogene)
        {
            var gene = new Gene { def = geneDef, xenogene = xenogene };
            genes.Add(gene);
            return gene;
        }
    }

    public class RoyalTitle
    {
        public Faction faction;
        public RoyalTitleDef def;
    }

    public class Pawn_RoyaltyTracker
    {
        private readonly List<RoyalTitle> titles = new List<RoyalTitle>();
        public List<RoyalTitle> AllTitlesForReading => titles;

        public Pawn_RoyaltyTracker(Pawn pawn) { }

        /// <summary>A pawn holds one title for each faction; a new one replaces the old.</summary>
        public void SetTitle(Faction faction, RoyalTitleDef title, bool changeSilent = false, bool updateQuests = true, bool sendLetter = true)
        {
            titles.RemoveAll(t => t.faction == faction);
            if (title != null) titles.Add(new RoyalTitle { faction = faction, def = title });
        }
    }

    public class ThingOwner : IEnumerable<Thing>
    {
        private readonly List<Thing> things = new List<Thing>();
        public int Count => things.Count;
        public bool TryAdd(Thing thing)
        {
            // This stub always accepts the thing and never merges stacks. The game's ThingOwner
            // can refuse a thing or absorb it into a stack it already holds.
            things.Add(thing);
            return true;
        }
        public bool Remove(Thing thing) => things.Remove(thing);
        public IEnumerator<Thing> GetEnumerator() => things.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Pawn_InventoryTracker
    {
        public readonly ThingOwner innerContainer = new ThingOwner();
    }

    public class Pawn_ApparelTracker
    {
        public readonly List<Apparel> WornApparel = new List<Apparel>();
        /// <summary>
        /// Apparel is simply appended here. The game's Wear also takes off worn apparel that covers
        /// the same layers and body parts.
        /// </summary>
        public void Wear(Apparel apparel) => WornApparel.Add(apparel);
        public void Remove(Apparel apparel) => WornApparel.Remove(apparel);
    }

    public class Pawn_EquipmentTracker
    {
        public ThingWithComps Primary { get; private set; }
        public void AddEquipment(ThingWithComps eq) => Primary = eq;
        public void Remove(ThingWithComps eq)
        {
            if (Primary == eq) Primary = null;
        }
    }

    public static class PawnGenerator
    {
        /// <summary>
        /// Names come only from these two fixed lists of ten, not from the game's name generation.
        /// </summary>
        private static readonly string[] FirstNames = { "Ada", "Boris", "Clara", "Dmitri", "Elena", "Felix", "Greta", "Hugo", "Irma", "Jonas" };
        private static readonly string[] LastNames = { "Keller", "Lund", "Moreau", "Novak", "Ortega", "Petrov", "Quist", "Rossi", "Sato", "Tamm" };

        private static T Pick<T>(IList<T> list) => list.Count == 0 ? default : list[Random.Range(0, list.Count)];

        /// <summary>A random adult of the kind's race: name, backstories, a record for every skill, up to two traits, a xenotype with its genes, the kind's hediffs, apparel and weapon.</summary>
        public static Pawn GeneratePawn(PawnKindDef kindDef, Faction faction = null)
        {
            var pawn = (Pawn)ThingMaker.MakeThing(kindDef.race);
            pawn.SetFaction(faction);
            string first = Pick(FirstNames);
            pawn.Name = new NameTriple(first, first, Pick(LastNames));
            List<BackstoryDef> backstories = DefDatabase<BackstoryDef>.AllDefs.ToList();
            pawn.story.Childhood = Pick(backstories.Where(b => b.slot == BackstorySlot.Childhood).ToList());
            pawn.story.Adulthood = Pick(backstories.Where(b => b.slot == BackstorySlot.Adulthood).ToList());
            foreach (SkillRecord skill in pawn.skills.skills)
            {
                skill.Level = Random.Range(0, 13);
                skill.xpSinceLastLevel = Random.value * SkillRecord.XpRequiredToLevelUpFrom(skill.Level);
                skill.passion = (Passion)Random.Range(0, 3);
            }
            foreach (TraitDef trait in DefDatabase<TraitDef>.AllDefs.OrderBy(_ => Rand.Value).Take(Random.Range(1, 3)))
                pawn.story.traits.GainTrait(new Trait(trait));
            XenotypeDef xenotype = Pick(DefDatabase<XenotypeDef>.AllDefs.ToList());
            if (xenotype != null) pawn.genes.SetXenotype(xenotype);
            pawn.ageTracker.AgeBiologicalTicks = Random.Range(18, 60) * 3600000L;
            pawn.ageTracker.AgeChronologicalTicks = pawn.ageTracker.AgeBiologicalTicks + Random.Range(0, 5) * 3600000L;
            foreach (HediffDef hediff in kindDef.hediffs) pawn.health.AddHediff(hediff);
            foreach (ThingDef apparel in kindDef.apparel) pawn.apparel.Wear((Apparel)ThingMaker.MakeThing(apparel));
            if (kindDef.weapon != null) pawn.equipment.AddEquipment((ThingWithComps)ThingMaker.MakeThing(kindDef.weapon));
            return pawn;
        }
    }

    public static class Rand
    {
        public static float Value => Random.value;
        public static bool Bool => Random.value < 0.5f;
        public static bool Chance(float chance) => chance >= 1f || (chance > 0f && Random.value < chance);
    }
}

namespace RimWorld
{
    using Verse;

    public enum Passion : byte { None, Minor, Major }

    public class SkillRecord
    {
        public const int MaxLevel = 20;
        private readonly Pawn pawn;
        public readonly SkillDef def;
        private int level;
        public float xpSinceLastLevel;
        public Passion passion;

        public SkillRecord(Pawn pawn, SkillDef def) { this.pawn = pawn; this.def = def; }

        public int Level
        {
            get => TotallyDisabled ? 0 : level;
            set => level = value < 0 ? 0 : value > MaxLevel ? MaxLevel : value;
        }

        /// <summary>A skill is lost when the pawn's disabled work covers one of the skill's work tags.</summary>
        public bool TotallyDisabled => (pawn.story.DisabledWorkTagsBackstoryAndTraits & def.disablingWorkTags) != WorkTags.None;

        /// <summary>Each level costs 1000 XP more than the one before: 1000 from level 0, 2000 from level 1, and so on.</summary>
        public static float XpRequiredToLevelUpFrom(int startingLevel) => 1000f * (startingLevel + 1);
    }

    public class Pawn_SkillTracker
    {
        public readonly List<SkillRecord> skills;
        public Pawn_SkillTracker(Pawn pawn) { skills = DefDatabase<SkillDef>.AllDefs.Select(d => new SkillRecord(pawn, d)).ToList(); }
        public SkillRecord GetSkill(SkillDef def) => skills.Find(s => s.def == def);
    }

    public class Trait
    {
        public readonly TraitDef def;
        public int Degree { get; }
        public bool ScenForced { get; }
        public Trait(TraitDef def, int degree = 0, bool forced = false) { this.def = def; Degree = degree; ScenForced = forced; }
        /// <summary>
        /// The label here is always the def's label. In the game it comes from the data for the
        /// trait's degree, so traits with several degrees read differently there.
        /// </summary>
        public string Label => def.label;
    }

    public class TraitSet
    {
        public readonly List<Trait> allTraits = new List<Trait>();
        /// <summary>A pawn holds each trait def once; a second one of the same def is not gained.</summary>
        public void GainTrait(Trait trait, bool suppressConflicts = false)
        {
            if (!allTraits.Any(t => t.def == trait.def)) allTraits.Add(trait);
        }
        public void RemoveTrait(Trait trait, bool unsuppressConflicts = false) => allTraits.Remove(trait);
    }
}

namespace Verse.AI
{
    using RimWorld;

    public enum JobCondition { None, Succeeded, InterruptForced }

    public struct LocalTargetInfo
    {
        public IntVec3 Cell;
        public static implicit operator LocalTargetInfo(IntVec3 cell) => new LocalTargetInfo { Cell = cell };
    }

    public class Job
    {
        public JobDef def;
        public LocalTargetInfo targetA;
        public int expiryInterval = -1;
        internal int startTick;
    }

    public static class JobMaker
    {
        public static Job MakeJob(JobDef def, LocalTargetInfo targetA) => new Job { def = def, targetA = targetA };
        public static Job MakeJob(JobDef def, int expiryInterval) => new Job { def = def, expiryInterval = expiryInterval };
    }

    public class JobQueue
    {
        private readonly List<Job> jobs = new List<Job>();
        public int Count => jobs.Count;
        public void EnqueueFirst(Job job) => jobs.Insert(0, job);

        public Job Dequeue()
        {
            Job job = jobs[0];
            jobs.RemoveAt(0);
            return job;
        }
    }

    /// <summary>Goto steps one cell toward its target every TicksPerCell ticks and ends there; Wait ends when it expires; then the next queued job starts, or an idle Wait.</summary>
    public class Pawn_JobTracker
    {
        public const int TicksPerCell = 8;
        public const int IdleTicks = 120;
        private readonly Pawn pawn;
        public Job curJob;
        public readonly JobQueue jobQueue = new JobQueue();

        public Pawn_JobTracker(Pawn pawn) { this.pawn = pawn; }

        public void StartJob(Job newJob, JobCondition lastJobEndCondition = JobCondition.None)
        {
            newJob.startTick = Find.TickManager.TicksGame;
            // The previous job is dropped with no end handling, and lastJobEndCondition is
            // ignored. The game's StartJob ends the current job with that condition first.
            curJob = newJob;
        }

        public void EndCurrentJob(JobCondition condition, bool startNewJob = true)
        {
            curJob = null;
            if (startNewJob && !pawn.Dead)
                StartJob(jobQueue.Count > 0 ? jobQueue.Dequeue() : JobMaker.MakeJob(JobDefOf.Wait, IdleTicks));
        }

        internal void JobTrackerTick()
        {
            int elapsed = Find.TickManager.TicksGame - curJob.startTick;
            if (curJob.def == JobDefOf.Goto)
            {
                IntVec3 target = curJob.targetA.Cell;
                if (!pawn.Downed && pawn.Position != target && elapsed % TicksPerCell == 0)
                    pawn.Position += new IntVec3(System.Math.Sign(target.x - pawn.Position.x), 0, System.Math.Sign(target.z - pawn.Position.z));
                if (pawn.Position == target) EndCurrentJob(JobCondition.Succeeded);
            }
            else if (curJob.expiryInterval >= 0 && elapsed >= curJob.expiryInterval)
            {
                EndCurrentJob(JobCondition.Succeeded);
            }
        }
    }
}

namespace Verse.AI.Group
{
    using Verse.AI;
    using RimWorld;

    public abstract class LordJob
    {
        public Lord lord;
        public virtual void LordTick() { }
    }

    public class Lord
    {
        public Faction faction;
        public LordJob LordJob;
        public Map Map;
        public readonly List<Pawn> ownedPawns = new List<Pawn>();
    }

    public static class LordMaker
    {
        public static Lord MakeNewLord(Faction faction, LordJob lordJob, Map map, IEnumerable<Pawn> startingPawns = null)
        {
            var lord = new Lord { faction = faction, LordJob = lordJob, Map = map };
            lordJob.lord = lord;
            if (startingPawns != null) lord.ownedPawns.AddRange(startingPawns);
            map.lords.Add(lord);
            return lord;
        }
    }

    /// <summary>Walks each pawn to the nearest map edge, where it leaves the map.</summary>
    public class LordJob_ExitMapBest : LordJob
    {
        public override void LordTick()
        {
            foreach (Pawn pawn in lord.ownedPawns.ToList())
            {
                if (!pawn.Spawned || pawn.Dead)
                {
                    lord.ownedPawns.Remove(pawn);
                    continue;
                }
                IntVec3 p = pawn.Position;
                int max = lord.Map.Size - 1;
                int[] dist = { p.x, max - p.x, p.z, max - p.z };
                int side = System.Array.IndexOf(dist, dist.Min());
                var edge = new IntVec3(side == 0 ? 0 : side == 1 ? max : p.x, 0, side == 2 ? 0 : side == 3 ? max : p.z);
                if (p == edge)
                {
                    pawn.DeSpawn();
                    lord.ownedPawns.Remove(pawn);
                }
                else if (pawn.CurJob?.def != JobDefOf.Goto)
                {
                    pawn.jobs.StartJob(JobMaker.MakeJob(JobDefOf.Goto, edge), JobCondition.InterruptForced);
                }
            }
            if (lord.ownedPawns.Count == 0) lord.Map.lords.Remove(lord);
        }
    }
}
