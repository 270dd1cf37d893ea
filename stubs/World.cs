// Stand-in of the game (RimWorld/Verse) for running the mod here: the game, its ticks, maps, rooms and cell queries.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse.AI;

namespace Verse
{
    public static class Current
    {
        public static Game Game;
    }

    public static class Find
    {
        public static Game Game => Current.Game;
        public static TickManager TickManager => Current.Game.tickManager;
        public static List<Map> Maps => Current.Game?.maps;
        /// <summary>
        /// Returns the first map, where RimWorld returns the map the player is viewing; gives null
        /// while no game exists.
        /// </summary>
        public static Map CurrentMap => Current.Game?.maps.FirstOrDefault();
        public static FactionManager FactionManager => Current.Game.factionManager;
        public static WindowStack WindowStack => Current.Game.windowStack;
        public static Targeter Targeter => Current.Game.targeter;
        public static Selector Selector => Current.Game.selector;
    }

    public enum TimeSpeed { Paused, Normal }

    public class TickManager : IExposable
    {
        private int ticksGameInt;
        public TimeSpeed CurTimeSpeed = TimeSpeed.Normal;

        public int TicksGame => ticksGameInt;
        public bool Paused => CurTimeSpeed == TimeSpeed.Paused;
        public void TogglePaused() => CurTimeSpeed = Paused ? TimeSpeed.Normal : TimeSpeed.Paused;

        /// <summary>One game tick: every spawned thing on every map, then every game component.</summary>
        public void DoSingleTick()
        {
            ticksGameInt++;
            // Here every spawned thing gets Tick on every tick, where RimWorld ticks things
            // through tick lists by their TickerType, so rare and long tickers run only at their
            // intervals.
            foreach (var map in Find.Maps)
                foreach (var thing in map.listerThings.AllThings.ToList())
                    if (thing.Spawned) thing.Tick();
            foreach (var comp in Current.Game.components.ToList())
                comp.GameComponentTick();
        }

        public void ExposeData() => Scribe_Values.Look(ref ticksGameInt, "ticksGame");
    }

    public abstract class GameComponent : IExposable
    {
        public virtual void GameComponentTick() { }
        public virtual void ExposeData() { }
    }

    public class Game : IExposable
    {
        public TickManager tickManager = new TickManager();
        public FactionManager factionManager = new FactionManager();
        public List<Map> maps = new List<Map>();
        public List<GameComponent> components = new List<GameComponent>();
        public WindowStack windowStack = new WindowStack();
        public Targeter targeter = new Targeter();
        public Selector selector = new Selector();

        /// <summary>A new game: the player's colony and a pirate faction, one map of size x size, every game component.</summary>
        public static Game StartNew(int size = 30)
        {
            var game = new Game();
            Current.Game = game;
            game.factionManager.allFactions.Add(new Faction { def = FactionDefOf.PlayerColony, loadID = 1, name = "殖民地" });
            game.factionManager.allFactions.Add(new Faction { def = FactionDefOf.Pirate, loadID = 2, name = "海盗" });
            game.maps.Add(new Map(new IntVec3(size, 1, size)));
            game.FillComponents();
            return game;
        }

        /// <summary>Creates every GameComponent class of the loaded assemblies by its (Game) constructor, where missing.</summary>
        public void FillComponents()
        {
            var types = LoadedModManager.RunningMods.SelectMany(m => m.assemblies).Append(typeof(Game).Assembly).Distinct()
                .SelectMany(a => a.GetTypes()).Where(t => typeof(GameComponent).IsAssignableFrom(t) && !t.IsAbstract);
            foreach (var type in types)
                if (!components.Any(c => c.GetType() == type))
                    components.Add((GameComponent)Activator.CreateInstance(type, this));
        }

        public T GetComponent<T>() where T : GameComponent => components.OfType<T>().FirstOrDefault();

        public void ExposeData()
        {
            Scribe_Deep.Look(ref tickManager, "tickManager");
            Scribe_Deep.Look(ref factionManager, "factionManager");
            Scribe_Collections.Look(ref maps, "maps", LookMode.Deep);
            Scribe_Collections.Look(ref components, "components", LookMode.Deep, this);
        }

        public void Save(string path)
        {
            Scribe.saver.InitSaving(path, "savegame");
            var game = this;
            Scribe_Deep.Look(ref game, "game");
            Scribe.saver.FinalizeSaving();
            Log.Message("[game] saved to " + path);
        }

        public static Game Load(string path)
        {
            Game game = null;
            Scribe.loader.InitLoading(path);
            Scribe_Deep.Look(ref game, "game");
            Scribe.loader.FinalizeLoading();
            Current.Game = game;
            if (game.components == null) game.components = new List<GameComponent>();
            game.FillComponents();
            foreach (var map in game.maps) map.FinalizeLoading();
            Log.Message("[game] loaded from " + path);
            return game;
        }
    }

    public class Selector
    {
        public readonly List<object> selected = new List<object>();
        public Thing SingleSelectedThing => selected.Count == 1 ? selected[0] as Thing : null;
        public void ClearSelection() => selected.Clear();
        /// <summary>
        /// Replaces the whole selection, where RimWorld's Select adds to it and leaves clearing to
        /// the caller.
        /// </summary>
        public void Select(object obj) { selected.Clear(); selected.Add(obj); }
    }

    public class Map : IExposable
    {
        public IntVec3 Size;
        public float temperature = 21f;
        public List<Thing> thingsToSave;
        public readonly ListerThings listerThings = new ListerThings();
        public readonly ThingGrid thingGrid = new ThingGrid();
        public readonly MapPawns mapPawns;
        public readonly ReservationManager reservationManager = new ReservationManager();
        public readonly Room room;

        public Map() { mapPawns = new MapPawns(this); room = new Room(this); }
        public Map(IntVec3 size) : this() { Size = size; }

        public int Area => Size.x * Size.z;

        public void ExposeData()
        {
            Scribe_Values.Look(ref Size, "size");
            Scribe_Values.Look(ref temperature, "temperature", 21f);
            if (Scribe.mode == LoadSaveMode.Saving) thingsToSave = listerThings.AllThings.ToList();
            Scribe_Collections.Look(ref thingsToSave, "things", LookMode.Deep);
        }

        /// <summary>After a load, puts every saved thing back on the map.</summary>
        public void FinalizeLoading()
        {
            foreach (var thing in thingsToSave ?? new List<Thing>())
            {
                ThingMaker.Notify_LoadedID(thing.thingIDNumber);
                thing.SpawnSetup(this, true);
            }
            thingsToSave = null;
        }
    }

    public class MapPawns
    {
        private readonly Map map;
        public MapPawns(Map map) { this.map = map; }
        public List<Pawn> AllPawnsSpawned => map.listerThings.AllThings.OfType<Pawn>().ToList();
        /// <summary>
        /// Counts any player-faction pawn that is not dead, animals included, where RimWorld counts
        /// only humanlike free colonists.
        /// </summary>
        public List<Pawn> FreeColonistsSpawned => AllPawnsSpawned.Where(p => p.Faction != null && p.Faction.IsPlayer && !p.Dead).ToList();
    }

    public enum ThingRequestGroup { Undefined, Everything, Pawn, Corpse, BuildingArtificial, PowerTrader }

    public struct ThingRequest
    {
        public ThingDef singleDef;
        public ThingRequestGroup group;
        public static ThingRequest ForDef(ThingDef def) => new ThingRequest { singleDef = def };
        public static ThingRequest ForGroup(ThingRequestGroup group) => new ThingRequest { group = group };
    }

    public class ListerThings
    {
        public readonly List<Thing> AllThings = new List<Thing>();
        private readonly Dictionary<ThingRequestGroup, List<Thing>> byGroup = new Dictionary<ThingRequestGroup, List<Thing>>();
        private readonly Dictionary<ThingDef, List<Thing>> byDef = new Dictionary<ThingDef, List<Thing>>();

        private static bool InGroup(Thing t, ThingRequestGroup group)
        {
            switch (group)
            {
                case ThingRequestGroup.Everything: return true;
                case ThingRequestGroup.Pawn: return t is Pawn;
                case ThingRequestGroup.Corpse: return t is Corpse;
                case ThingRequestGroup.BuildingArtificial: return t is Building;
                case ThingRequestGroup.PowerTrader: return t.TryGetComp<CompPowerTrader>() != null;
                default: return false;
            }
        }

        public void Add(Thing t)
        {
            AllThings.Add(t);
            ThingsOfDef(t.def).Add(t);
            foreach (ThingRequestGroup group in Enum.GetValues(typeof(ThingRequestGroup)))
                if (InGroup(t, group)) ThingsInGroup(group).Add(t);
        }

        public void Remove(Thing t)
        {
            AllThings.Remove(t);
            ThingsOfDef(t.def).Remove(t);
            foreach (var list in byGroup.Values) list.Remove(t);
        }

        /// <summary>The live list of the group, as the game hands it out.</summary>
        public List<Thing> ThingsInGroup(ThingRequestGroup group)
        {
            if (!byGroup.TryGetValue(group, out var list)) byGroup[group] = list = new List<Thing>();
            return list;
        }

        public List<Thing> ThingsOfDef(ThingDef def)
        {
            if (!byDef.TryGetValue(def, out var list)) byDef[def] = list = new List<Thing>();
            return list;
        }

        public List<Thing> ThingsMatching(ThingRequest req) => req.singleDef != null ? ThingsOfDef(req.singleDef) : ThingsInGroup(req.group);
    }

    public class ThingGrid
    {
        private readonly Dictionary<IntVec3, List<Thing>> cells = new Dictionary<IntVec3, List<Thing>>();

        public void Register(Thing t)
        {
            if (!cells.TryGetValue(t.Position, out var list)) cells[t.Position] = list = new List<Thing>();
            list.Add(t);
        }

        public void Deregister(Thing t)
        {
            if (cells.TryGetValue(t.Position, out var list)) list.Remove(t);
        }

        public List<Thing> ThingsListAt(IntVec3 c) => cells.TryGetValue(c, out var list) ? list : new List<Thing>();
        public IEnumerable<Thing> ThingsAt(IntVec3 c) => ThingsListAt(c);
    }

    /// <summary>The stand-in has one room, the whole map; its stats come from the things in it.</summary>
    public class Room
    {
        private readonly Map map;
        public Room(Map map) { this.map = map; }

        /// <summary>
        /// Space is the map's area, Cleanliness is always 0 and Impressiveness is ten times the
        /// summed beauty; RimWorld works these out per walled room with its room stat workers.
        /// </summary>
        public float GetStat(RoomStatDef stat)
        {
            float beauty = map.listerThings.AllThings.Where(t => !(t is Pawn)).Sum(t => t.GetStatValue(StatDefOf.Beauty));
            switch (stat.defName)
            {
                case "Space": return map.Area;
                case "Beauty": return beauty;
                case "Cleanliness": return 0f;
                case "Impressiveness": return beauty * 10f;
                default: return 0f;
            }
        }
    }

    public static class RegionAndRoomQuery
    {
        public static Room GetRoom(this Thing thing) => thing.Map?.room;
    }

    public static class GenGrid
    {
        public static bool InBounds(this IntVec3 c, Map map) => c.x >= 0 && c.z >= 0 && c.x < map.Size.x && c.z < map.Size.z;

        /// <summary>
        /// Checks only bounds and impassable things, where RimWorld's path grid also counts
        /// impassable terrain.
        /// </summary>
        public static bool Walkable(this IntVec3 c, Map map) =>
            c.InBounds(map) && !map.thingGrid.ThingsListAt(c).Any(t => t.def.passability == Traversability.Impassable);

        public static Thing GetFirstThing(this IntVec3 c, Map map) => map.thingGrid.ThingsListAt(c).FirstOrDefault();
        public static T GetFirstThing<T>(this IntVec3 c, Map map) where T : Thing => map.thingGrid.ThingsListAt(c).OfType<T>().FirstOrDefault();
        public static Building GetEdifice(this IntVec3 c, Map map) => c.GetFirstThing<Building>(map);
    }

    public static class IntVec3Utility
    {
        public static IntVec3 ToIntVec3(this Vector3 v) => new IntVec3((int)v.x, 0, (int)v.z);
    }

    public static class GenAdj
    {
        public static readonly IntVec3[] AdjacentCells =
        {
            new IntVec3(1, 0, 0), new IntVec3(-1, 0, 0), new IntVec3(0, 0, 1), new IntVec3(0, 0, -1),
            new IntVec3(1, 0, 1), new IntVec3(1, 0, -1), new IntVec3(-1, 0, 1), new IntVec3(-1, 0, -1)
        };
    }

    public static class GenSight
    {
        /// <summary>The cells of the straight line from start to end, both included.</summary>
        public static IEnumerable<IntVec3> PointsOnLineOfSight(IntVec3 start, IntVec3 end)
        {
            int dx = Math.Abs(end.x - start.x), dz = Math.Abs(end.z - start.z);
            int sx = start.x < end.x ? 1 : -1, sz = start.z < end.z ? 1 : -1;
            int err = dx - dz, x = start.x, z = start.z;
            while (true)
            {
                yield return new IntVec3(x, 0, z);
                if (x == end.x && z == end.z) yield break;
                int e2 = 2 * err;
                if (e2 > -dz) { err -= dz; x += sx; }
                if (e2 < dx) { err += dx; z += sz; }
            }
        }
    }

    public static class CellFinder
    {
        public static IntVec3 RandomClosewalkCellNear(IntVec3 root, Map map, int radius, Predicate<IntVec3> extraValidator = null)
        {
            var cells = new List<IntVec3>();
            for (int x = -radius; x <= radius; x++)
                for (int z = -radius; z <= radius; z++)
                {
                    var c = root + new IntVec3(x, 0, z);
                    if (c.Walkable(map) && (extraValidator == null || extraValidator(c))) cells.Add(c);
                }
            return cells.Count > 0 ? cells.RandomElement() : root;
        }
    }

    public static class GenExplosion
    {
        /// <summary>
        /// Damage lands at once on every spawned pawn or hit-point thing within the radius, with no
        /// check for walls between; in RimWorld an explosion is a spawned thing that spreads over
        /// ticks and damages cells it can reach.
        /// </summary>
        public static void DoExplosion(IntVec3 center, Map map, float radius, DamageDef damType, Thing instigator, int damAmount = -1, float armorPenetration = -1f)
        {
            Log.Message("[explosion] " + damType.defName + " radius " + radius.ToString("F1") + " at " + center);
            int amount = damAmount >= 0 ? damAmount : damType.defaultDamage;
            foreach (var thing in map.listerThings.AllThings.ToList())
                if (thing.Spawned && thing.Position.DistanceTo(center) <= radius && (thing is Pawn || thing.def.useHitPoints))
                    thing.TakeDamage(new DamageInfo(damType, amount, Mathf.Max(0f, armorPenetration), -1f, instigator));
        }
    }
}
