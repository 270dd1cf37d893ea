// Stand-in of the game (RimWorld/Verse) for running the mod here: things, comps, factions, names and what makes them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using UnityEngine;

namespace Verse
{
    /// <summary>
    /// Imitates the game's things. ThingMaker builds a thing from its def's class, gives it the
    /// next ID and calls PostMake, which sets hit points when the def uses them and, for
    /// ThingWithComps, builds the comps. GenSpawn then places the thing, and SpawnSetup registers
    /// it in the map's grid and lister until DeSpawn or Destroy takes it off again. Damage, fire,
    /// messages and effects mostly end in log lines, and Rand can be handed forced rolls.
    /// </summary>
    public enum DestroyMode { Vanish, KillFinalize, Deconstruct }

    public class Thing : IExposable, ILoadReferenceable
    {
        public ThingDef def;
        public int thingIDNumber = -1;
        public int HitPoints = -1;
        private IntVec3 positionInt;
        private Map mapInt;
        private bool destroyedInt;
        private Faction factionInt;

        public virtual IntVec3 Position
        {
            get => positionInt;
            set
            {
                if (mapInt != null) mapInt.thingGrid.Deregister(this);
                positionInt = value;
                if (mapInt != null) mapInt.thingGrid.Register(this);
            }
        }
        public Map Map => mapInt;
        public bool Spawned => mapInt != null;
        public bool Destroyed => destroyedInt;
        public Faction Faction => factionInt;
        public int MaxHitPoints => Mathf.RoundToInt(this.GetStatValue(StatDefOf.MaxHitPoints));
        public string ThingID => def.defName + thingIDNumber;
        public virtual Vector3 DrawPos => positionInt.ToVector3Shifted();
        public virtual string LabelShort => def.label ?? def.defName;
        public IntVec3 InteractionCell => positionInt + def.interactionCellOffset;
        public override string ToString() => LabelShort;
        public string GetUniqueLoadID() => "Thing_" + ThingID;

        public virtual void PostMake()
        {
            if (def.useHitPoints) HitPoints = MaxHitPoints;
        }

        public virtual void SetFaction(Faction newFaction, Pawn recruiter = null) => factionInt = newFaction;

        public virtual void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            mapInt = map;
            map.thingGrid.Register(this);
            map.listerThings.Add(this);
        }

        public virtual void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            if (mapInt == null) return;
            mapInt.thingGrid.Deregister(this);
            mapInt.listerThings.Remove(this);
            mapInt.reservationManager.ReleaseAllClaimedBy(this as Pawn);
            mapInt = null;
        }

        public virtual void Tick() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            if (destroyedInt) return;
            if (Spawned) DeSpawn(mode);
            destroyedInt = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Kill(DamageInfo? dinfo = null, Hediff exactCulprit = null)
        {
            Destroy(DestroyMode.KillFinalize);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public DamageWorker.DamageResult TakeDamage(DamageInfo dinfo)
        {
            if (Destroyed || dinfo.Amount <= 0f) return new DamageWorker.DamageResult();
            var result = dinfo.Def.Worker.Apply(dinfo, this);
            Log.Message("[damage] " + LabelShort + " took " + result.totalDamageDealt.ToString("F1") + " " + dinfo.Def.defName
                + (dinfo.Instigator != null ? " from " + dinfo.Instigator.LabelShort : ""));
            return result;
        }

        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref thingIDNumber, "id", -1);
            Scribe_Values.Look(ref positionInt, "pos", IntVec3.Invalid);
            Scribe_Values.Look(ref HitPoints, "health", -1);
            Scribe_References.Look(ref factionInt, "faction");
        }

        /// <summary>Used by loading: put the thing on the map without touching its saved state.</summary>
        internal void SetPositionDirect(IntVec3 c) => positionInt = c;
    }

    public class ThingWithComps : Thing
    {
        public List<ThingComp> comps = new List<ThingComp>();

        public override void PostMake()
        {
            base.PostMake();
            InitializeComps();
        }

        public void InitializeComps()
        {
            comps.Clear();
            foreach (var props in def.comps)
            {
                var comp = (ThingComp)Activator.CreateInstance(props.compClass);
                comp.parent = this;
                comp.Initialize(props);
                comps.Add(comp);
            }
        }

        public T GetComp<T>() where T : ThingComp => comps.OfType<T>().FirstOrDefault();

        public override void Tick()
        {
            foreach (var comp in comps) comp.CompTick();
        }

        public override void ExposeData()
        {
            base.ExposeData();
            if (Scribe.mode == LoadSaveMode.LoadingVars) InitializeComps();
            foreach (var comp in comps) comp.PostExposeData();
        }
    }

    public class Building : ThingWithComps { }

    public class Corpse : ThingWithComps
    {
        private Pawn innerPawn;

        public Pawn InnerPawn
        {
            get => innerPawn;
            set => innerPawn = value;
        }

        public override string LabelShort => (innerPawn?.LabelShort ?? "?") + "的尸体";

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Deep.Look(ref innerPawn, "innerPawn");
            if (Scribe.mode == LoadSaveMode.PostLoadInit && innerPawn != null) innerPawn.corpse = this;
        }
    }

    public class Projectile : ThingWithComps
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void ImpactSomething()
        {
            Destroy();
        }
    }

    public class ThingComp
    {
        public ThingWithComps parent;
        public CompProperties props;

        public virtual void Initialize(CompProperties props) => this.props = props;
        public virtual void CompTick() { }
        public virtual void PostExposeData() { }
        public virtual IEnumerable<FloatMenuOption> CompFloatMenuOptions(Pawn selPawn) { yield break; }
    }

    public static class ThingCompUtility
    {
        public static T TryGetComp<T>(this Thing thing) where T : ThingComp => (thing as ThingWithComps)?.GetComp<T>();
    }

    public static class ThingMaker
    {
        private static int nextId = 1;

        public static int NextThingID() => nextId++;
        public static void Notify_LoadedID(int id) => nextId = Math.Max(nextId, id + 1);

        public static Thing MakeThing(ThingDef def)
        {
            var thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            thing.thingIDNumber = NextThingID();
            thing.PostMake();
            return thing;
        }
    }

    public static class GenSpawn
    {
        public static Thing Spawn(Thing newThing, IntVec3 loc, Map map) => Spawn(newThing, loc, map, Rot4.North);

        /// <summary>
        /// The rotation argument is ignored in this stub, while RimWorld's GenSpawn.Spawn also sets
        /// the thing's rotation.
        /// </summary>
        public static Thing Spawn(Thing newThing, IntVec3 loc, Map map, Rot4 rot)
        {
            newThing.SetPositionDirect(loc);
            newThing.SpawnSetup(map, false);
            return newThing;
        }
    }

    public abstract class Name : IExposable
    {
        public abstract string ToStringShort { get; }
        public abstract void ExposeData();
        public override string ToString() => ToStringShort;
    }

    public class NameSingle : Name
    {
        private string nameInt;
        public NameSingle() { }
        public NameSingle(string name, bool numerical = false) { nameInt = name; }
        public string Name => nameInt;
        public override string ToStringShort => nameInt;
        public override void ExposeData() => Scribe_Values.Look(ref nameInt, "name");
    }

    public class LookTargets
    {
        public readonly List<Thing> targets = new List<Thing>();
        public LookTargets(Thing t) { if (t != null) targets.Add(t); }
        public static implicit operator LookTargets(Thing t) => new LookTargets(t);
    }

    public static class Messages
    {
        /// <summary>
        /// In this stub the text is only logged; RimWorld shows it as an on-screen message, and the
        /// look targets let the player jump to the thing.
        /// </summary>
        public static void Message(string text, LookTargets lookTargets, MessageTypeDef def, bool historical = true)
        {
            Log.Message("[message:" + def?.defName + "] " + text);
        }

        public static void Message(string text, MessageTypeDef def, bool historical = true) => Message(text, (LookTargets)null, def, historical);
    }

    public static class MoteMaker
    {
        public static void ThrowText(Vector3 loc, Map map, string text, Color color, float timeBeforeStartFadeout = -1f)
        {
            Log.Message("[mote] " + text + " at " + loc);
        }
    }

    public static class FleckMaker
    {
        private static void Throw(string fleck, Vector3 loc, float scale) => Log.Message("[fleck] " + fleck + " at " + loc + " x" + scale.ToString("F1"));
        public static void ThrowSmoke(Vector3 loc, Map map, float size) => Throw("Smoke", loc, size);
        public static void ThrowDustPuff(Vector3 loc, Map map, float scale) => Throw("DustPuff", loc, scale);
        public static void ThrowMicroSparks(Vector3 loc, Map map) => Throw("MicroSparks", loc, 1f);
        public static void Static(Vector3 loc, Map map, FleckDef fleckDef, float scale = 1f) => Throw(fleckDef?.defName, loc, scale);
    }

    public static class GenDraw
    {
        public static void DrawTargetHighlight(LocalTargetInfo targ) => Log.Message("[draw] target highlight " + targ);
        public static void DrawRadiusRing(IntVec3 center, float radius) => Log.Message("[draw] radius ring " + radius.ToString("F1") + " at " + center);
    }

    public static class GenTicks
    {
        public const int TicksPerRealSecond = 60;
    }

    public static class Rand
    {
        private static System.Random random = new System.Random(42);
        public static int Seed { set => random = new System.Random(value); }
        /// <summary>When set, the next calls to Value and Chance use these values in order (a host or test may force a roll).</summary>
        public static readonly Queue<float> forcedValues = new Queue<float>();
        public static float Value => forcedValues.Count > 0 ? forcedValues.Dequeue() : (float)random.NextDouble();
        public static bool Chance(float chance) => chance >= 1f || (chance > 0f && Value < chance);
        public static float Range(float min, float max) => min + (float)random.NextDouble() * (max - min);
        public static int Range(int min, int max) => max <= min ? min : random.Next(min, max);
        public static int RangeInclusive(int min, int max) => random.Next(min, max + 1);

        public static T RandomElement<T>(this IEnumerable<T> source)
        {
            var list = source as IList<T> ?? source.ToList();
            return list.Count == 0 ? default : list[random.Next(list.Count)];
        }
    }

    public static class ThingUtility
    {
        public static bool IsHashIntervalTick(this Thing t, int interval)
        {
            int hash = (int)((uint)(t.thingIDNumber * 7919) % 100000);
            return (Find.TickManager.TicksGame + hash) % interval == 0;
        }
    }

    public static class ForbidUtility
    {
        /// <summary>
        /// Always false in this stub; in RimWorld a thing that is forbidden to the pawn's faction
        /// reports true, so this stub lets a pawn use anything.
        /// </summary>
        public static bool IsForbidden(this Thing t, Pawn pawn) => false;
    }
}

namespace RimWorld
{
    using Verse;

    public class Faction : IExposable, ILoadReferenceable
    {
        public FactionDef def;
        public int loadID;
        public string name;

        public static Faction OfPlayer => Find.FactionManager.OfPlayer;
        public bool IsPlayer => def.isPlayer;
        public string GetUniqueLoadID() => "Faction_" + loadID;
        /// <summary>
        /// Here two factions are hostile only when they differ and one of them is the player.
        /// RimWorld decides this from the relation between the two factions, so two non-player
        /// factions can be hostile there.
        /// </summary>
        public bool HostileTo(Faction other) => other != null && other != this && (IsPlayer || other.IsPlayer);
        public override string ToString() => name;

        public void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref loadID, "loadID");
            Scribe_Values.Look(ref name, "name");
        }
    }

    public class FactionManager : IExposable
    {
        public List<Faction> allFactions = new List<Faction>();

        public Faction OfPlayer => allFactions.FirstOrDefault(f => f.IsPlayer);
        public Faction FirstFactionOfDef(FactionDef def) => allFactions.FirstOrDefault(f => f.def == def);

        public void ExposeData() => Scribe_Collections.Look(ref allFactions, "allFactions", LookMode.Deep);
    }

    public class CompRottable : ThingComp
    {
        public bool disabled;
        public override void PostExposeData() => Scribe_Values.Look(ref disabled, "disabled");
    }

    public class CompPowerTrader : ThingComp
    {
        public bool PowerOn = true;
    }

    public static class FireUtility
    {
        /// <summary>A fire burns out 300 ticks after it was attached.</summary>
        private static readonly Dictionary<Thing, int> burningUntil = new Dictionary<Thing, int>();

        public static bool CanEverAttachFire(this Thing t) => !t.Destroyed && t.GetStatValue(StatDefOf.Flammability) > 0f;
        public static bool IsBurning(this Thing t) => burningUntil.TryGetValue(t, out int until) && Find.TickManager.TicksGame < until;

        /// <summary>
        /// Fire in this stub is a timed dictionary entry plus one Burn hit of at least 1 damage,
        /// for example 2.5 damage at size 0.25. In RimWorld attaching fire spawns a Fire thing,
        /// which does the burning and spreading over time.
        /// </summary>
        public static void TryAttachFire(this Thing t, float fireSize, Thing instigator)
        {
            if (!t.CanEverAttachFire() || t.IsBurning()) return;
            burningUntil[t] = Find.TickManager.TicksGame + 300;
            Log.Message("[fire] " + t.LabelShort + " catches fire, size " + fireSize.ToString("F2"));
            t.TakeDamage(new DamageInfo(DamageDefOf.Burn, Mathf.Max(1f, fireSize * 10f)));
        }
    }
}
