// Stand-in of the game's API (Verse, RimWorld): things, comps, power, the map, spawning, dropping, ticking and recorded drawing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse.AI.Group;

namespace Verse
{
    public struct IntVec3
    {
        public int x, y, z;
        public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static bool operator ==(IntVec3 a, IntVec3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(IntVec3 a, IntVec3 b) => !(a == b);
        public override bool Equals(object obj) => obj is IntVec3 other && this == other;
        public override int GetHashCode() => (x * 397) ^ (z * 31) ^ y;
        public override string ToString() => $"({x}, {y}, {z})";
        public Vector3 ToVector3Shifted() => new Vector3(x + 0.5f, y, z + 0.5f);
    }

    public struct IntVec2
    {
        public int x, z;
        public IntVec2(int x, int z) { this.x = x; this.z = z; }
    }

    public struct Rot4
    {
        private int rot;
        public static Rot4 North => new Rot4 { rot = 0 };
        public static Rot4 South => new Rot4 { rot = 2 };
        public static bool operator ==(Rot4 a, Rot4 b) => a.rot == b.rot;
        public static bool operator !=(Rot4 a, Rot4 b) => a.rot != b.rot;
        public override bool Equals(object obj) => obj is Rot4 other && this == other;
        public override int GetHashCode() => rot;
    }

    public enum DestroyMode { Vanish, KillFinalize }
    public enum ThingPlaceMode { Direct, Near }
    public enum AltitudeLayer { Terrain = 0, Building = 9, Pawn = 13, MetaOverlays = 17 }

    public static class Altitudes
    {
        public static float AltitudeFor(this AltitudeLayer layer) => (int)layer * 0.375f;
    }

    public static class GenCollection
    {
        public static bool Any<T>(this List<T> list, Predicate<T> predicate) => list.Exists(predicate);
    }

    public class Thing : IExposable, ILoadReferenceable
    {
        internal static int nextId;
        public ThingDef def;
        public int thingIDNumber = -1;
        private IntVec3 position;
        public IntVec3 Position { get => position; set => position = value; }
        public Rot4 Rotation { get; set; }
        public Map Map { get; private set; }
        public bool Spawned => Map != null;
        public bool Destroyed { get; private set; }
        public virtual string LabelShort => def.label;
        public virtual Vector3 DrawPos => Position.ToVector3Shifted() + new Vector3(0f, AltitudeLayer.Building.AltitudeFor(), 0f);

        public virtual void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            Map = map;
            map.listerThings.AllThings.Add(this);
        }

        public virtual void DeSpawn()
        {
            Map.listerThings.AllThings.Remove(this);
            Map = null;
        }

        /// <summary>
        /// Destroying a thing a second time only sets the flag again in this stub; the game logs an
        /// error when an already destroyed thing is destroyed again.
        /// </summary>
        public virtual void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            if (Spawned) DeSpawn();
            Destroyed = true;
        }

        protected virtual void Tick() { }
        internal void DoTick() => Tick();

        public virtual IEnumerable<Gizmo> GetGizmos()
        {
            yield break;
        }

        /// <summary>Draws the def's graphic, then whatever the thing adds.</summary>
        public virtual void Draw()
        {
            if (def.graphicData == null) return;
            Graphics.DrawMesh(MeshPool.plane10,
                Matrix4x4.TRS(DrawPos, Quaternion.identity, new Vector3(def.graphicData.drawSize.x, 1f, def.graphicData.drawSize.y)),
                MaterialPool.MatFrom(def.graphicData.texPath, ShaderDatabase.Cutout), 0);
        }

        /// <summary>
        /// This stub saves only def, id and position, so a thing loaded here keeps the default
        /// north rotation; the game also saves rotation and other state.
        /// </summary>
        public virtual void ExposeData()
        {
            string defName = def.defName;
            Scribe_Values.Look(ref defName, "def");
            Scribe_Values.Look(ref thingIDNumber, "id", -1);
            Scribe_Values.Look(ref position, "pos");
        }

        public string GetUniqueLoadID() => "Thing_" + def.defName + thingIDNumber;
    }

    public class ThingWithComps : Thing
    {
        public readonly List<ThingComp> AllComps = new List<ThingComp>();

        internal void InitializeComps()
        {
            foreach (CompProperties props in def.comps.Where(p => p != null))
            {
                var comp = (ThingComp)Activator.CreateInstance(props.compClass);
                comp.parent = this;
                comp.Initialize(props);
                AllComps.Add(comp);
            }
        }

        public T GetComp<T>() where T : ThingComp => AllComps.OfType<T>().FirstOrDefault();

        public override void Draw()
        {
            base.Draw();
            foreach (ThingComp comp in AllComps) comp.PostDraw();
        }
    }

    public class Building : ThingWithComps { }
    public class Apparel : ThingWithComps { }

    public class Corpse : ThingWithComps
    {
        public Pawn InnerPawn;
    }

    public class CompProperties
    {
        public Type compClass = typeof(ThingComp);
    }

    public class ThingComp
    {
        public ThingWithComps parent;
        public CompProperties props;
        public virtual void Initialize(CompProperties props) => this.props = props;
        public virtual void PostDraw() { }
    }

    public class CompProperties_Power : CompProperties
    {
        public float basePowerConsumption;
    }

    /// <summary>Draws basePowerConsumption from the grid (a negative output); the host switches it on and off.</summary>
    public class CompPowerTrader : ThingComp
    {
        public bool PowerOn { get; set; }
        public float PowerOutput { get; set; }

        public override void Initialize(CompProperties props)
        {
            base.Initialize(props);
            PowerOutput = -((CompProperties_Power)props).basePowerConsumption;
        }
    }

    public class PlaceWorker
    {
        public virtual AcceptanceReport AllowsPlacing(BuildableDef checkingDef, IntVec3 loc, Rot4 rot, Map map, Thing thingToIgnore = null, Thing thing = null) => true;
    }

    public struct AcceptanceReport
    {
        public string Reason { get; }
        public bool Accepted => Reason == null;
        /// <summary>
        /// In this stub a report built with a null reason counts as accepted; in the game, a report
        /// made with this constructor is always rejected.
        /// </summary>
        public AcceptanceReport(string reason) { Reason = reason; }
        public static implicit operator AcceptanceReport(bool accepted) => new AcceptanceReport(accepted ? null : "");
    }

    public static class GenConstruct
    {
        /// <summary>Asks each of the def's place workers; the first refusal is the answer.</summary>
        public static AcceptanceReport CanPlaceAt(ThingDef def, IntVec3 loc, Map map)
        {
            foreach (PlaceWorker worker in def.PlaceWorkers)
            {
                AcceptanceReport report = worker.AllowsPlacing(def, loc, Rot4.North, map);
                if (!report.Accepted) return report;
            }
            return true;
        }
    }

    public class Map : IIncidentTarget
    {
        public readonly int Size;
        public readonly MapPawns mapPawns;
        public readonly ListerThings listerThings = new ListerThings();
        public readonly List<Lord> lords = new List<Lord>();

        public Map(int size = 40)
        {
            Size = size;
            mapPawns = new MapPawns(this);
            Find.Maps.Add(this);
        }

        public bool InBounds(IntVec3 c) => c.x >= 0 && c.z >= 0 && c.x < Size && c.z < Size;

        /// <summary>
        /// Pawns and Normal tickers tick on every call here, and any other ticker type never ticks;
        /// the game gives Rare and Long tickers a tick at longer intervals.
        /// </summary>
        internal void MapTick()
        {
            foreach (Thing t in listerThings.AllThings.ToList())
            {
                if (t.Spawned && (t is Pawn || t.def.tickerType == TickerType.Normal)) t.DoTick();
            }
            foreach (Lord lord in lords.ToList()) lord.LordJob.LordTick();
        }

        public XElement SaveThing(Thing thing) => Scribe.Save("thing", thing);

        /// <summary>Makes the saved thing again, resolves its references against this map's things and spawns it as after a load.</summary>
        public Thing LoadThing(XElement saved)
        {
            Thing thing = ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamedSilentFail(saved.Element("def").Value));
            Scribe.Load(saved, thing, listerThings.AllThings);
            return GenSpawn.Spawn(thing, thing.Position, this, respawningAfterLoad: true);
        }
    }

    public class ListerThings
    {
        public readonly List<Thing> AllThings = new List<Thing>();
        public List<Thing> ThingsOfDef(ThingDef def) => AllThings.Where(t => t.def == def).ToList();
    }

    public class MapPawns
    {
        private readonly Map map;
        public MapPawns(Map map) { this.map = map; }
        public List<Pawn> AllPawnsSpawned => map.listerThings.AllThings.OfType<Pawn>().ToList();
        public List<Pawn> FreeColonists => AllPawnsSpawned.Where(p => p.Faction == Faction.OfPlayer && !p.IsPrisoner).ToList();
        public List<Pawn> PrisonersOfColony => AllPawnsSpawned.Where(p => p.IsPrisoner).ToList();
    }

    public static class ThingMaker
    {
        /// <summary>
        /// This stub ignores the stuff argument; the game sets it on the thing it makes.
        /// </summary>
        public static Thing MakeThing(ThingDef def, ThingDef stuff = null)
        {
            var thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            thing.thingIDNumber = ++Thing.nextId;
            (thing as ThingWithComps)?.InitializeComps();
            return thing;
        }
    }

    public static class GenSpawn
    {
        /// <summary>
        /// This stub makes no checks; the game logs an error when the cell is out of bounds.
        /// </summary>
        public static Thing Spawn(Thing newThing, IntVec3 loc, Map map, bool respawningAfterLoad = false)
        {
            newThing.Position = loc;
            newThing.SpawnSetup(map, respawningAfterLoad);
            return newThing;
        }
    }

    public static class GenDrop
    {
        /// <summary>Direct puts the thing on the cell; Near takes the closest cell in bounds that holds no other item or building.</summary>
        public static bool TryDropSpawn(Thing thing, IntVec3 dropCell, Map map, ThingPlaceMode mode, out Thing resultingThing)
        {
            resultingThing = null;
            IEnumerable<IntVec3> cells = new[] { dropCell };
            if (mode == ThingPlaceMode.Near)
            {
                cells = Enumerable.Range(-6, 13).SelectMany(dx => Enumerable.Range(-6, 13).Select(dz => dropCell + new IntVec3(dx, 0, dz)))
                    .Where(c => map.InBounds(c) && !map.listerThings.AllThings.Any(t => !(t is Pawn) && t.Position == c))
                    .OrderBy(c => (c.x - dropCell.x) * (c.x - dropCell.x) + (c.z - dropCell.z) * (c.z - dropCell.z));
            }
            foreach (IntVec3 cell in cells)
            {
                resultingThing = GenSpawn.Spawn(thing, cell, map);
                return true;
            }
            return false;
        }
    }

    public struct TargetInfo
    {
        public Thing Thing;
        public TargetInfo(Thing thing) { Thing = thing; }
        public static implicit operator TargetInfo(Thing thing) => new TargetInfo(thing);
    }

    public class LookTargets
    {
        public Thing thing;
        public static implicit operator LookTargets(Thing thing) => new LookTargets { thing = thing };
    }

    /// <summary>A thought bubble tied to a thing; it fades out after a second of game time.</summary>
    public class MoteBubble : Thing
    {
        public TargetInfo link;
        private int age;
        public void Attach(TargetInfo target) => link = target;

        /// <summary>
        /// The 60-tick life is fixed in this stub; the game takes a mote's fade and solid times
        /// from its def.
        /// </summary>
        protected override void Tick()
        {
            if (++age >= 60) Destroy();
        }
    }

    public class Effecter
    {
        public readonly EffecterDef def;
        public Effecter(EffecterDef def) { this.def = def; }
        /// <summary>
        /// This stub only writes a log line; the game spawns the def's sub-effects, such as motes
        /// and sounds.
        /// </summary>
        public void Trigger(TargetInfo a, TargetInfo b, int overrideSpawnTick = -1) =>
            Log.Message($"Effecter {def.defName} at {a.Thing?.Position}");
        public void Cleanup() { }
    }

    public class TickManager
    {
        private bool paused;
        public int TicksGame { get; private set; }
        public bool Paused => paused || Find.WindowStack.WindowsForcePause;
        public void TogglePaused() => paused = !paused;

        public void DoSingleTick()
        {
            TicksGame++;
            foreach (Map map in Find.Maps.ToList()) map.MapTick();
        }
    }

    public static class Find
    {
        public static TickManager TickManager;
        public static WindowStack WindowStack;
        public static LetterStack LetterStack;
        public static List<Map> Maps;

        static Find() => NewGame();

        /// <summary>Starts an empty game: no maps, windows, letters or messages, a new player faction and tick 0.</summary>
        public static void NewGame()
        {
            TickManager = new TickManager();
            WindowStack = new WindowStack();
            LetterStack = new LetterStack();
            Maps = new List<Map>();
            Faction.OfPlayer = new Faction("Colony", isPlayer: true);
            Messages.Received.Clear();
            Widgets.Drawn.Clear();
            Widgets.Clicks.Clear();
            Graphics.Draws.Clear();
        }
    }

    /// <summary>The graphic class a def names for a single texture; drawing reads graphicData's texPath directly.</summary>
    public class Graphic_Single { }

    public static class MaterialPool
    {
        /// <summary>
        /// This stub makes a new material on each call; the game's pool caches one material for
        /// each texture and shader.
        /// </summary>
        public static Material MatFrom(string texPath, Shader shader) =>
            new Material { mainTexture = ContentFinder<Texture2D>.Get(texPath), shader = shader };
    }

    public static class ShaderDatabase
    {
        public static readonly Shader Cutout = new Shader { name = "Cutout" };
        public static readonly Shader TransparentPostLight = new Shader { name = "TransparentPostLight" };
        public static readonly Shader MetaOverlay = new Shader { name = "MetaOverlay" };
    }

    public static class MeshPool
    {
        public static readonly Mesh plane10 = new Mesh();
    }
}

namespace RimWorld.Planet
{
    public interface IIncidentTarget { }
}

namespace RimWorld
{
    using RimWorld.Planet;
    using Verse;

    public class IncidentParms
    {
        public IIncidentTarget target;
    }

    /// <summary>Runs an incident; the plain worker announces it with a letter.</summary>
    public class IncidentWorker
    {
        public IncidentDef def;
        public bool TryExecute(IncidentParms parms) => TryExecuteWorker(parms);

        protected virtual bool TryExecuteWorker(IncidentParms parms)
        {
            Find.LetterStack.ReceiveLetter(def.label, def.description, def.letterDef);
            return true;
        }
    }
}
