// Test helpers: load the mod folder through the stand-in the way the game does, once, and set up games and pawns.
using System;
using System.IO;
using System.Linq;
using RimWorld;
using Verse;
using Wudao;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class TestHost
{
    private static bool loaded;

    public static string ModFolder
    {
        get
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "About", "About.xml"))) return dir.FullName;
            throw new DirectoryNotFoundException("About/About.xml");
        }
    }

    /// <summary>Loads the mod once (constructing WudaoMod applies its patches, which must happen once) and starts a new game.</summary>
    public static Game NewGame()
    {
        if (!loaded)
        {
            Log.Sink = null;
            GenFilePaths.ConfigFolderPath = Path.Combine(Path.GetTempPath(), "wudao-tests-" + Guid.NewGuid().ToString("N"));
            LoadedModManager.LoadAll((ModFolder, typeof(WudaoMod).Assembly));
            loaded = true;
        }
        WudaoMod.Settings.Reset();
        Rand.Seed = 1;
        Rand.forcedValues.Clear();
        return Game.StartNew();
    }

    public static Map Map => Find.CurrentMap;

    public static Pawn Colonist(string name, int melee, int x, int z) => Spawn(name, melee, x, z, Faction.OfPlayer, PawnKindDefOf.Colonist);

    public static Pawn Enemy(string name, int x, int z) =>
        Spawn(name, 5, x, z, Find.FactionManager.FirstFactionOfDef(FactionDefOf.Pirate), DefDatabase<PawnKindDef>.GetNamed("Mercenary"));

    private static Pawn Spawn(string name, int melee, int x, int z, Faction faction, PawnKindDef kind)
    {
        var pawn = PawnGenerator.GeneratePawn(kind, faction);
        pawn.Name = new NameSingle(name);
        pawn.skills.GetSkill(SkillDefOf.Melee).Level = melee;
        GenSpawn.Spawn(pawn, new IntVec3(x, 0, z), Map);
        return pawn;
    }

    /// <summary>A colonist holding qi-blood at the realm of this order, with that realm's techniques, after one tick.</summary>
    public static Hediff_QiBlood Fighter(Pawn pawn, int order)
    {
        QiBloodSystem.TryGrantQiBlood(pawn);
        var qi = QiBlood(pawn);
        qi.realm = RealmProgression.GetRealmByOrder(order);
        qi.unlockedTechniques.AddRange(qi.realm.unlockedTechniques.Except(qi.unlockedTechniques).ToList());
        Tick(1);
        return qi;
    }

    public static Thing SpawnThing(string defName, int x, int z) =>
        GenSpawn.Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(defName)), new IntVec3(x, 0, z), Map);

    public static void Tick(int n)
    {
        if (Find.TickManager.Paused) Find.TickManager.TogglePaused();
        for (int i = 0; i < n; i++) Find.TickManager.DoSingleTick();
    }

    /// <summary>The pawn's qi-blood hediff read from its health, without the mod's per-tick cache.</summary>
    public static Hediff_QiBlood QiBlood(Pawn pawn) => (Hediff_QiBlood)pawn.health.hediffSet.GetFirstHediffOfDef(Hediff("WudaoQiBlood"));

    /// <summary>Drafts the pawn and returns its command with this label.</summary>
    public static Command_Action Command(Pawn pawn, string label)
    {
        pawn.drafter.Drafted = true;
        return pawn.GetGizmos().OfType<Command_Action>().Single(c => c.defaultLabel == label);
    }

    public static HediffDef Hediff(string defName) => DefDatabase<HediffDef>.GetNamed(defName);

    /// <summary>Saves the game to a file in the temp folder and loads it back; returns the file's path.</summary>
    public static string SaveAndLoad()
    {
        var path = Path.Combine(Path.GetTempPath(), "wudao-test-save.xml");
        Find.Game.Save(path);
        Game.Load(path);
        return path;
    }

    /// <summary>The spawned pawn with this short name, e.g. after a load made new pawn objects.</summary>
    public static Pawn Named(string name) => Map.mapPawns.AllPawnsSpawned.Single(p => p.LabelShort == name);
    public static bool Logged(string part) => Log.Lines.Any(l => l.Contains(part));
}
