// The example host: does the game's part with the stand-in in stubs/ and reads a player's actions from standard input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

public static class Program
{
    /// <summary>
    /// The draw callback of the screen that "tab" or "settings" opened last. Draw and Redraw call
    /// it, and "close" sets it back to null.
    /// </summary>
    private static Action screen;
    /// <summary>
    /// Holds the options of the last menu, whether it came from "menu" or from a float menu that a
    /// gizmo opened. "choose" reads this list and then clears it, so each choice needs a new menu
    /// first.
    /// </summary>
    private static List<FloatMenuOption> menu;
    /// <summary>
    /// Counts the Log.Lines that PrintLog has already handled, so each call prints only the lines
    /// logged since the last call.
    /// </summary>
    private static int logShown;

    public static int Main(string[] args)
    {
        // A first argument names the mod folder. Without one, the folder is searched for upward
        // from the program's own directory.
        string modFolder = args.Length > 0 ? args[0] : FindModFolder();
        // With no sink the log does not echo itself. Each line then reaches the console once,
        // indented and filtered, through PrintLog.
        Log.Sink = null;
        LoadedModManager.LoadAll((modFolder, typeof(Wudao.WudaoMod).Assembly));
        Game.StartNew();
        PrintLog();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            // Blank lines and lines starting with # are skipped, so a script fed on standard input
            // can hold comments.
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            // A failing action prints one error line and the loop goes on. Log lines it wrote
            // before failing are still printed below.
            try { Run(line); }
            catch (Exception e) { Console.WriteLine("error: " + e.Message); }
            PrintLog();
        }
        return 0;
    }

    /// <summary>
    /// Walks from the program's directory up through each parent and returns the first folder that
    /// holds About/About.xml. Reaching the root without one throws.
    /// </summary>
    private static string FindModFolder()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "About", "About.xml"))) return dir.FullName;
        throw new DirectoryNotFoundException("mod folder with About/About.xml not found");
    }

    private static void PrintLog()
    {
        // Lines starting with [fleck] or [draw] are left out of the echo. The next line still
        // counts them, so they are never printed later either.
        foreach (var l in Log.Lines.Skip(logShown).Where(l => !l.StartsWith("[fleck]") && !l.StartsWith("[draw]")))
            Console.WriteLine("  " + l);
        logShown = Log.Lines.Count;
    }

    private static Map Map => Find.CurrentMap;
    /// <summary>
    /// Reads a[i] as x and a[i+1] as z, with y at 0. For "target 4 7", Cell(a, 1) gives (4, 0, 7).
    /// </summary>
    private static IntVec3 Cell(string[] a, int i) => new IntVec3(int.Parse(a[i]), 0, int.Parse(a[i + 1]));

    /// <summary>
    /// Short labels and thing IDs are checked over all things on the map before def names, so a
    /// pawn's given name wins over a def of the same name. No match gives null.
    /// </summary>
    private static Thing FindThing(string key) =>
        Map.listerThings.AllThings.FirstOrDefault(t => t.LabelShort == key || t.ThingID == key)
        ?? Map.listerThings.AllThings.FirstOrDefault(t => t.def.defName == key);

    private static Pawn FindPawn(string key) => FindThing(key) as Pawn ?? throw new ArgumentException("no pawn " + key);

    private static void Run(string line)
    {
        // a[0] picks the action and the later tokens are its arguments. A missing argument fails
        // with an index error, which Main prints as an error line.
        var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (a[0])
        {
            case "spawn":
                Spawn(a);
                break;
            case "menu":
                menu = FloatMenuMakerMap.ChoicesFor(FindThing(a[2]), FindPawn(a[1]));
                PrintMenu();
                break;
            case "choose":
                // A number picks the option at that index as PrintMenu listed it; other text picks
                // the first option whose label contains it. The menu is cleared before the option
                // runs, so even an option that throws cannot be picked again from the old list.
                var option = int.TryParse(a[1], out int n) ? menu[n] : menu.First(o => o.Label.Contains(a[1]));
                menu = null;
                option.Chosen();
                break;
            case "draft":
            case "undraft":
                FindPawn(a[1]).drafter.Drafted = a[0] == "draft";
                break;
            case "gizmos":
                ShowGizmos(FindPawn(a[1]));
                break;
            case "gizmo":
                ClickGizmo(FindPawn(a[1]), a[2], false);
                break;
            case "rightclick":
                ClickGizmo(FindPawn(a[1]), a[2], true);
                break;
            case "target":
                // Two arguments are read as a cell and one as a thing. "target 4 7" aims at cell
                // (4, 0, 7); "target Li" aims at the thing found by that key.
                var target = a.Length > 2 ? new LocalTargetInfo(Cell(a, 1)) : new LocalTargetInfo(FindThing(a[1]));
                Console.WriteLine(Find.Targeter.ClickTarget(target) ? "  target accepted" : "  target refused");
                break;
            case "tab":
                var pawn = FindPawn(a[1]);
                Find.Selector.Select(pawn);
                var tab = pawn.def.inspectorTabsResolved.First(t => t.IsVisible);
                screen = tab.DoTabGUI;
                Draw();
                break;
            case "settings":
                // Without an argument, this opens the mod whose settings category equals the fixed
                // string in this line.
                var mod = LoadedModManager.ModHandles.First(m => m.SettingsCategory() == (a.Length > 1 ? a[1] : "武道"));
                screen = () => mod.DoSettingsWindowContents(new Rect(0f, 0f, 600f, 900f));
                Draw();
                break;
            case "close":
                // Writes the settings of every loaded mod, not only those of the screen being
                // closed.
                foreach (var m in LoadedModManager.ModHandles) m.WriteSettings();
                screen = null;
                break;
            case "click":
                // "#n" clicks the centre of the drawn element with index n. Otherwise everything
                // after the first space is the label, so labels with spaces work, as in "click
                // Reset all".
                if (a[1].StartsWith("#")) UIRecorder.ClickAt(UIRecorder.Drawn.First(e => e.index == int.Parse(a[1].Substring(1))).rect.center);
                else if (!UIRecorder.Click(line.Substring(line.IndexOf(' ') + 1).TrimStart())) throw new ArgumentException("nothing drawn with that label");
                Redraw();
                break;
            case "slider":
                // The # is optional, so "slider #3 0.5" and "slider 3 0.5" both set element 3 to
                // 0.5.
                UIRecorder.SetSliderAt(UIRecorder.Drawn.First(e => e.index == int.Parse(a[1].TrimStart('#'))).rect.center, float.Parse(a[2]));
                Redraw();
                break;
            case "tick":
                // Runs one tick when no count is given. The game is unpaused first and stays
                // unpaused afterwards until "pause".
                int ticks = a.Length > 1 ? int.Parse(a[1]) : 1;
                if (Find.TickManager.Paused) Find.TickManager.TogglePaused();
                for (int i = 0; i < ticks; i++) Find.TickManager.DoSingleTick();
                Console.WriteLine("  tick " + Find.TickManager.TicksGame);
                break;
            case "pause":
                // The check keeps "pause" from resuming a game that is already paused, since
                // TogglePaused only flips the state.
                if (!Find.TickManager.Paused) Find.TickManager.TogglePaused();
                break;
            case "save":
                Find.Game.Save(a[1]);
                break;
            case "load":
                Game.Load(a[1]);
                break;
            case "show":
                Show(FindPawn(a[1]));
                break;
            default:
                throw new ArgumentException("unknown action " + a[0]);
        }
    }

    private static void Spawn(string[] a)
    {
        // Expects "spawn colonist|enemy <name> [melee level] [traits…] at x z" or "spawn <defName>
        // at x z". The position is always the two tokens after "at".
        int at = Array.IndexOf(a, "at");
        Thing thing;
        if (a[1] == "colonist" || a[1] == "enemy")
        {
            bool enemy = a[1] == "enemy";
            var kind = enemy ? DefDatabase<PawnKindDef>.GetNamed("Mercenary") : PawnKindDefOf.Colonist;
            var pawn = PawnGenerator.GeneratePawn(kind, enemy ? Find.FactionManager.FirstFactionOfDef(FactionDefOf.Pirate) : Faction.OfPlayer);
            pawn.Name = new NameSingle(a[2]);
            // A melee level is set only when a token sits between the name and "at". In "spawn
            // colonist Li 8 Tough at 3 5", at is 5, so Melee becomes 8 and a[4], "Tough", is
            // gained as a trait.
            if (at > 3) pawn.skills.GetSkill(SkillDefOf.Melee).Level = int.Parse(a[3]);
            for (int i = 4; i < at; i++) pawn.story.traits.GainTrait(new Trait(TraitDef.Named(a[i])));
            thing = pawn;
        }
        else thing = ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(a[1]));
        GenSpawn.Spawn(thing, Cell(a, at + 1), Map);
        Console.WriteLine("  spawned " + thing.LabelShort + " (" + thing.ThingID + ") at " + thing.Position);
    }

    private static void PrintMenu()
    {
        // The printed indices are the ones "choose" accepts.
        for (int i = 0; i < menu.Count; i++) Console.WriteLine("  [" + i + "] " + menu[i].Label + (menu[i].Disabled ? " (disabled)" : ""));
        if (menu.Count == 0) Console.WriteLine("  (no options)");
    }

    /// <summary>
    /// Prints the same indices that ClickGizmo takes as a number, since both list GetGizmos the
    /// same way. A gizmo that is not a Command prints with no label.
    /// </summary>
    private static List<Gizmo> ShowGizmos(Pawn pawn)
    {
        var gizmos = pawn.GetGizmos().ToList();
        for (int i = 0; i < gizmos.Count; i++)
        {
            var g = gizmos[i] as Command;
            Console.WriteLine("  [" + i + "] " + g?.Label + (g?.disabled == true ? " (disabled: " + g.disabledReason + ")" : "")
                + (g?.defaultDesc != null ? " - " + g.defaultDesc.Replace("\n", " ") : ""));
        }
        return gizmos;
    }

    /// <summary>
    /// Fakes a mouse press at (10, 10) and records a click there. It then draws the gizmo from the
    /// top-left corner (0, 0), so the press falls near that corner. right selects mouse button 1.
    /// </summary>
    private static void ClickGizmo(Pawn pawn, string key, bool right)
    {
        var gizmos = pawn.GetGizmos().ToList();
        var gizmo = int.TryParse(key, out int n) ? gizmos[n] : gizmos.OfType<Command>().First(c => c.Label.Contains(key));
        var topLeft = new Vector2(0f, 0f);
        Event.current.type = EventType.MouseDown;
        Event.current.button = right ? 1 : 0;
        Event.current.mousePosition = new Vector2(10f, 10f);
        UIRecorder.BeginFrame();
        UIRecorder.ClickAt(Event.current.mousePosition);
        UIRecorder.BeginFrame();
        var result = gizmo.GizmoOnGUI(topLeft, 600f, new GizmoRenderParms());
        // Restores the left button so later events do not carry the right one.
        Event.current.button = 0;
        if (gizmo.disabled) Console.WriteLine("  disabled: " + gizmo.disabledReason);
        else if (!right && result.State == GizmoState.Interacted) ((Command)gizmo).ProcessInput(result.InteractEvent);
        // A float menu that the gizmo opened is taken off the window stack, and its options become
        // the menu so "choose" can pick from them next.
        var floatMenu = Find.WindowStack.WindowOfType<FloatMenu>();
        if (floatMenu != null)
        {
            Find.WindowStack.TryRemove(floatMenu);
            menu = floatMenu.options;
            PrintMenu();
        }
    }

    private static void Draw()
    {
        UIRecorder.BeginFrame();
        screen();
        foreach (var l in UIRecorder.Screen()) Console.WriteLine("  " + l);
    }

    /// <summary>
    /// The first pass is not printed; it is the frame in which a click or slider value set just
    /// before can act. Draw then prints the screen as it looks after that pass.
    /// </summary>
    private static void Redraw()
    {
        UIRecorder.BeginFrame();
        screen?.Invoke();
        Draw();
    }

    /// <summary>
    /// Prints, in order, the pawn's health state and job, each hediff with severity and part, its
    /// skills, four melee and movement stats, the Moving level and core-part hit points, qi-blood
    /// data when present, and the renderer's draw lines.
    /// </summary>
    private static void Show(Pawn pawn)
    {
        Console.WriteLine("  " + pawn.LabelShort + " (" + pawn.ThingID + ") at " + pawn.Position + " " + pawn.health.State
            + (pawn.Drafted ? " drafted" : "") + (pawn.CurJob != null ? " job " + pawn.CurJob : ""));
        foreach (var h in pawn.health.hediffSet.hediffs)
            Console.WriteLine("  hediff " + h.Label + " severity " + h.Severity.ToString("F2") + (h.Part != null ? " @" + h.Part.Label : ""));
        if (pawn.skills != null)
            Console.WriteLine("  skills " + string.Join(", ", pawn.skills.skills.Select(s => s.def.defName + " " + s.Level)));
        foreach (var stat in new[] { StatDefOf.MoveSpeed, StatDefOf.MeleeDamageFactor, StatDefOf.MeleeHitChance, StatDefOf.IncomingDamageFactor })
            Console.WriteLine("  stat " + stat.defName + " " + pawn.GetStatValue(stat).ToString("F2"));
        Console.WriteLine("  Moving " + pawn.health.capacities.GetLevel(PawnCapacityDefOf.Moving).ToString("F2")
            + ", Torso HP " + pawn.RaceProps.body.corePart.def.GetMaxHealth(pawn));
        // Pawns without the mod's data give null and get no qi-blood line.
        var qi = Wudao.QiBloodSystem.GetQiBlood(pawn);
        if (qi != null)
            Console.WriteLine("  qi-blood " + qi.qiBlood.ToString("F1") + "/" + qi.EffectiveQiBloodCap.ToString("F0") + " realm " + qi.realm?.label
                + " combatExp " + qi.combatExp.ToString("F1") + " charges " + qi.revivalCharges + " techniques " + string.Join(",", qi.unlockedTechniques));
        foreach (var l in pawn.renderer.RenderPawnAt(pawn.DrawPos)) Console.WriteLine("  draw " + l);
    }
}
