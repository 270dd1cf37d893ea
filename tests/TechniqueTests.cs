// The technique gizmos of a drafted fighter, each clicked, targeted while paused and acting on the next tick.
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Wudao;
using Xunit;

public class TechniqueTests
{
    /// <summary>Pauses the game and clicks the command, which must be enabled.</summary>
    private static void Press(Pawn pawn, string label)
    {
        // Commands are clicked while paused so targeting finishes before any tick; TestHost.Tick
        // unpauses afterwards.
        if (!Find.TickManager.Paused) Find.TickManager.TogglePaused();
        var cmd = TestHost.Command(pawn, label);
        Assert.False(cmd.disabled, cmd.disabledReason);
        // For targeted techniques this opens the targeter, which the caller then answers.
        cmd.ProcessInput(Event.current);
    }

    /// <summary>Clicks the command while the game is paused, answers each target request, then runs one tick.</summary>
    private static void Use(Pawn pawn, string label, params LocalTargetInfo[] targets)
    {
        Press(pawn, label);
        // Each ClickTarget answers the next pending target request in order, and each must be
        // accepted.
        foreach (var t in targets) Assert.True(Find.Targeter.ClickTarget(t));
        TestHost.Tick(1);
    }

    /// <summary>
    /// Counts injury and missing-part hediffs, not their severity; the tests only compare the count
    /// with zero.
    /// </summary>
    private static float Hurt(Pawn p) => p.health.hediffSet.hediffs.Count(h => h is Hediff_Injury || h is Hediff_MissingPart);

    [Fact]
    public void DraftedFightersGetOneCommandPerUnlockedVisibleTechnique()
    {
        TestHost.NewGame();
        var pawn = TestHost.Colonist("Li", 10, 5, 5);
        var qi = TestHost.Fighter(pawn, 1);
        // Undrafted, the pawn gets none of the technique commands.
        Assert.DoesNotContain(pawn.GetGizmos().OfType<Command_Action>(), c => c.defaultLabel == "暗劲寸打");

        pawn.drafter.Drafted = true;
        // Only these two labels are kept, so other gizmos cannot change the expected arrays, whose
        // order matters for Equal.
        string[] Labels() => pawn.GetGizmos().OfType<Command_Action>().Select(c => c.defaultLabel).Where(l => l == "暗劲寸打" || l == "夺取").ToArray();
        Assert.Equal(new[] { "暗劲寸打", "夺取" }, Labels());
        // Turning QiSteal off globally removes its command; the per-pawn override below brings it
        // back.
        WudaoMod.Settings.techniqueVisibility["QiSteal"] = false;
        Assert.Equal(new[] { "暗劲寸打" }, Labels());
        qi.techVisibilityOverrides["QiSteal"] = true;
        Assert.Equal(new[] { "暗劲寸打", "夺取" }, Labels());

        // During cooldown the command stays shown but is disabled with this reason.
        qi.SetCooldown("Technique_SplittingFist", 100);
        Assert.Equal("冷却中...", TestHost.Command(pawn, "暗劲寸打").disabledReason);
    }

    [Fact]
    public void SplittingFistHitsOnTheNextTickAndCountsTowardItsLevel()
    {
        TestHost.NewGame();
        var pawn = TestHost.Colonist("Li", 10, 5, 5);
        var qi = TestHost.Fighter(pawn, 1);
        var enemy = TestHost.Enemy("Foe", 6, 5);
        // Paused by hand because this test drives the targeter itself instead of going through
        // Press.
        Find.TickManager.TogglePaused();
        TestHost.Command(pawn, "暗劲寸打").ProcessInput(Event.current);
        // An enemy at (15,5) is ten cells from the user at (5,5) and is refused. The adjacent
        // enemy at (6,5) is accepted.
        Assert.False(Find.Targeter.ClickTarget(TestHost.Enemy("Far", 15, 5)));
        Assert.True(Find.Targeter.ClickTarget(enemy));
        // Clicking only queues the strike; damage lands on the next tick.
        Assert.Equal(0f, Hurt(enemy));

        TestHost.Tick(1);
        Assert.True(Hurt(enemy) > 0f);
        Assert.True(qi.IsOnCooldown("Technique_SplittingFist"));
        // Uses are counted in techLevels under the technique key with a __xp_ prefix, reaching 1
        // after the first hit.
        Assert.Equal(1, qi.techLevels["__xp_SplittingFist"]);
    }

    [Fact]
    public void RemoteStrikeHitsAThingOrBlastsAnEmptyCell()
    {
        TestHost.NewGame();
        var pawn = TestHost.Colonist("Li", 10, 5, 5);
        TestHost.Fighter(pawn, 4);
        var enemy = TestHost.Enemy("Foe", 11, 5);
        Use(pawn, "凌空外击", enemy);
        Assert.True(Hurt(enemy) > 0f);

        var other = TestHost.Colonist("Other", 10, 5, 15);
        TestHost.Fighter(other, 4);
        var near = TestHost.Enemy("Near", 5, 11);
        // The empty cell (5,12) is targeted, and the enemy at (5,11) beside it is still hurt by
        // the blast.
        Use(other, "凌空外击", new IntVec3(5, 0, 12));
        Assert.True(Hurt(near) > 0f);
    }

    [Fact]
    public void HandBladeChainsOverEnemiesWhileAuraLasts()
    {
        TestHost.NewGame();
        var pawn = TestHost.Colonist("Li", 10, 5, 5);
        TestHost.Fighter(pawn, 3);
        // Before any ticks the fighter has no blade aura, so the command is disabled with a
        // reason. 600 ticks then build an aura with 10 charges.
        Assert.Equal("尚未凝练刀罡", TestHost.Command(pawn, "三阴戮妖刀").disabledReason);
        TestHost.Tick(600);
        var aura = (Hediff_BladeAura)pawn.health.hediffSet.GetFirstHediffOfDef(TestHost.Hediff("WudaoBladeAura"));
        Assert.Equal(10, aura.charges);

        var first = TestHost.Enemy("A", 7, 5);
        var second = TestHost.Enemy("B", 5, 8);
        Use(pawn, "三阴戮妖刀", first);
        // Only the enemy at (7,5) is targeted, yet the one at (5,8) is hurt too. Charges fall from
        // 10 to below 9, so at least two were spent.
        Assert.True(Hurt(first) > 0f && Hurt(second) > 0f);
        Assert.True(aura.charges < 9);

        while (aura.CanUse()) aura.Consume();
        // After the charges run out, one more tick must leave the same aura object in place, not
        // remove or replace it.
        TestHost.Tick(1);
        Assert.Same(aura, pawn.health.hediffSet.GetFirstHediffOfDef(TestHost.Hediff("WudaoBladeAura")));
    }

    [Fact]
    public void BuddhaThrowMovesTheGrabbedPawnToTheChosenCell()
    {
        TestHost.NewGame();
        var pawn = TestHost.Colonist("Li", 10, 5, 5);
        var qi = TestHost.Fighter(pawn, 2);
        var enemy = TestHost.Enemy("Foe", 6, 5);
        // The wall makes (9,6) an invalid landing cell.
        TestHost.SpawnThing("Wall", 9, 6);
        Press(pawn, "释迦掷象");
        Assert.True(Find.Targeter.ClickTarget(enemy));
        // The walled cell is refused as the throw destination. Use then restarts targeting with
        // the enemy and the open cell (9,5).
        Assert.False(Find.Targeter.ClickTarget(new IntVec3(9, 0, 6)));
        Use(pawn, "释迦掷象", enemy, new IntVec3(9, 0, 5));
        Assert.Equal(new IntVec3(9, 0, 5), enemy.Position);
        Assert.True(Hurt(enemy) > 0f);
        Assert.True(qi.IsOnCooldown("Technique_BuddhaThrow"));
    }

    [Fact]
    public void QiStealTakesAShareAndAFullShareEndsTheVictimsPath()
    {
        TestHost.NewGame();
        var pawn = TestHost.Colonist("Li", 10, 5, 5);
        var qi = TestHost.Fighter(pawn, 2);
        var victim = TestHost.Colonist("Victim", 10, 6, 5);
        var vqi = TestHost.Fighter(victim, 1);
        // With the victim's bone talent at 5, one steal at the starting level moves 0.5 from
        // victim to thief.
        vqi.boneTalent = 5f;
        float bone = qi.boneTalent;
        Use(pawn, "夺取", victim);
        Assert.Equal(4.5f, vqi.boneTalent, 3);
        Assert.Equal(bone + 0.5f, qi.boneTalent, 3);

        // At QiSteal level 9 the steal takes everything: the victim loses its qi-blood hediff and
        // the loss is logged.
        qi.techLevels["QiSteal"] = 9;
        Use(pawn, "夺取", victim);
        Assert.Null(TestHost.QiBlood(victim));
        Assert.True(TestHost.Logged("Victim 的武道修为被 Li 彻底夺取"));
    }

    [Fact]
    public void QiAbsorbTurnsCorpsesOnACellIntoQiBlood()
    {
        TestHost.NewGame();
        var pawn = TestHost.Colonist("Li", 10, 5, 5);
        var qi = TestHost.Fighter(pawn, 2);
        var enemy = TestHost.Enemy("Foe", 7, 5);
        // Killed first so a corpse lies on (7,5), the cell the technique targets.
        enemy.Kill();
        var corpse = enemy.Corpse;
        float before = qi.qiBlood;
        Use(pawn, "化尸汲气", new IntVec3(7, 0, 5));
        Assert.True(corpse.Destroyed);
        Assert.True(qi.qiBlood > before);
    }

    [Fact]
    public void QiDrainCutsPartsIntoQiBlood()
    {
        TestHost.NewGame();
        var pawn = TestHost.Colonist("Li", 10, 5, 5);
        var qi = TestHost.Fighter(pawn, 3);
        var enemy = TestHost.Enemy("Foe", 6, 5);
        float before = qi.qiBlood;
        // The drain leaves at least one missing part on the enemy and raises the user's qi-blood.
        Use(pawn, "噬身汲气", enemy);
        Assert.Contains(enemy.health.hediffSet.hediffs, h => h is Hediff_MissingPart);
        Assert.True(qi.qiBlood > before);
    }

    [Fact]
    public void ChargeRunsTheLineAndHitsWhatStandsOnIt()
    {
        TestHost.NewGame();
        var pawn = TestHost.Colonist("Li", 10, 5, 5);
        TestHost.Fighter(pawn, 3);
        var enemy = TestHost.Enemy("Foe", 5, 7);
        // Charging from (5,5) to (5,9) crosses (5,7), where the enemy stands.
        Use(pawn, "冲锋", new IntVec3(5, 0, 9));
        Assert.Equal(new IntVec3(5, 0, 9), pawn.Position);
        Assert.True(Hurt(enemy) > 0f);
    }

    [Fact]
    public void NeuralControlAndExplosionForceMarkTheTarget()
    {
        TestHost.NewGame();
        var pawn = TestHost.Colonist("Li", 10, 5, 5);
        TestHost.Fighter(pawn, 5);
        var enemy = TestHost.Enemy("Foe", 8, 5);
        Use(pawn, "精神操控", enemy);
        Use(pawn, "爆炸劲", enemy);
        Assert.NotNull(enemy.health.hediffSet.GetFirstHediffOfDef(TestHost.Hediff("WudaoNeuralControl")));
        Assert.NotNull(enemy.health.hediffSet.GetFirstHediffOfDef(TestHost.Hediff("WudaoExplosionForce")));

        var wild = TestHost.Enemy("Wild", 5, 8);
        // A factionless pawn joins the player's faction while controlled. With one tick of control
        // left, the next tick returns it to no faction.
        wild.SetFaction(null);
        Use(pawn, "精神操控", wild);
        Assert.Equal(Faction.OfPlayer, wild.Faction);
        ((Hediff_NeuralControl)wild.health.hediffSet.GetFirstHediffOfDef(TestHost.Hediff("WudaoNeuralControl"))).ticksRemaining = 1;
        TestHost.Tick(1);
        Assert.Null(wild.Faction);
    }

    [Fact]
    public void DoomsdayWolfAndQiCloneSpendRevivalCharges()
    {
        TestHost.NewGame();
        var pawn = TestHost.Colonist("Li", 10, 5, 5);
        var qi = TestHost.Fighter(pawn, 6);
        // With zero revival charges both commands are disabled.
        qi.revivalCharges = 0;
        Assert.True(TestHost.Command(pawn, "末日战狼").disabled);
        Assert.True(TestHost.Command(pawn, "气血分形").disabled);

        qi.revivalCharges = 6;
        var enemy = TestHost.Enemy("Foe", 9, 5);
        Use(pawn, "末日战狼", enemy);
        Assert.NotNull(enemy.health.hediffSet.GetFirstHediffOfDef(TestHost.Hediff("WudaoDoomsdayWolf")));
        int pawns = TestHost.Map.mapPawns.AllPawnsSpawned.Count;
        // The clone command is pressed twice before its tick. Together with the wolf this leaves
        // zero of the six charges and exactly one new pawn.
        Press(pawn, "气血分形");
        Use(pawn, "气血分形");
        Assert.Equal(0, qi.revivalCharges);
        // The last spawned pawn is the clone and carries the user's order 6 realm, PoXu.
        var clone = TestHost.Map.mapPawns.AllPawnsSpawned.Last();
        Assert.Equal(pawns + 1, TestHost.Map.mapPawns.AllPawnsSpawned.Count);
        Assert.Equal("PoXu", TestHost.QiBlood(clone).realm.defName);
    }

    [Fact]
    public void YuanShenSummonsOneDoubleUntilItsLevelAllowsMore()
    {
        TestHost.NewGame();
        var pawn = TestHost.Colonist("Li", 10, 5, 5);
        TestHost.Fighter(pawn, 4);
        Press(pawn, "元神出窍");
        Use(pawn, "元神出窍");
        // Single fails if there is no double or more than one.
        var spirit = TestHost.Map.mapPawns.AllPawnsSpawned.Single(p => p != pawn && p.health.hediffSet.HasHediff(TestHost.Hediff("WudaoYuanShen")));
        Assert.Equal(Faction.OfPlayer, spirit.Faction);
        Assert.NotNull(TestHost.QiBlood(spirit));
        // Pressing again while a double exists adds none at this level.
        TestHost.Command(pawn, "元神出窍").ProcessInput(Event.current);
        TestHost.Tick(1);
        Assert.Single(TestHost.Map.mapPawns.AllPawnsSpawned, p => p.health.hediffSet.HasHediff(TestHost.Hediff("WudaoYuanShen")));
    }

    [Fact]
    public void SoulTransferMovesTheCultivationIntoALivingPawn()
    {
        TestHost.NewGame();
        var pawn = TestHost.Colonist("Li", 10, 5, 5);
        TestHost.Fighter(pawn, 6);
        var host = TestHost.Colonist("Host", 5, 8, 5);
        // The transfer gives the host the user's realm and name and removes the user's qi-blood.
        Use(pawn, "传功", host);
        Assert.Equal("PoXu", TestHost.QiBlood(host).realm.defName);
        Assert.Null(TestHost.QiBlood(pawn));
        Assert.Equal("Li", host.Name.ToStringShort);
    }

    [Fact]
    public void QiCloneHemmedInAtTheMapEdgeStandsOnAFreeCell()
    {
        TestHost.NewGame();
        // The fighter stands at the corner (edge, 0). Walls fill the other five cells of a 3-by-2
        // block, so the clone needs a free walkable cell away from the pawn.
        int edge = TestHost.Map.Size.x - 1;
        var pawn = TestHost.Colonist("Li", 10, edge, 0);
        TestHost.Fighter(pawn, 6).revivalCharges = 5;
        for (int x = edge - 2; x <= edge; x++)
            for (int z = 0; z < 2; z++)
                if (x != edge || z != 0) TestHost.SpawnThing("Wall", x, z);
        Use(pawn, "气血分形");
        var clone = TestHost.Map.mapPawns.AllPawnsSpawned.Last();
        Assert.NotSame(pawn, clone);
        Assert.True(clone.Position.Walkable(TestHost.Map) && clone.Position != pawn.Position);
    }

    [Fact]
    public void SoulTransferRightClickMenuPassesOnlyTheChosenPart()
    {
        TestHost.NewGame();
        var pawn = TestHost.Colonist("Li", 10, 5, 5);
        var qi = TestHost.Fighter(pawn, 6);
        qi.qiBlood = 500f;
        var host = TestHost.Colonist("Host", 20, 8, 5);
        var hostQi = TestHost.Fighter(host, 1);
        hostQi.qiBlood = 100f;
        Find.TickManager.TogglePaused();
        var cmd = (Command_ActionWithRightClick)TestHost.Command(pawn, "传功");
        // Simulates a right-button press over the gizmo. Two GUI passes run before exactly one
        // float menu is expected open.
        Event.current.type = EventType.MouseDown;
        Event.current.button = 1;
        Event.current.mousePosition = new Vector2(10f, 10f);
        cmd.GizmoOnGUI(Vector2.zero, 600f, new GizmoRenderParms());
        cmd.GizmoOnGUI(Vector2.zero, 600f, new GizmoRenderParms());
        // Set back to the left button before the menu option is chosen.
        Event.current.button = 0;
        var menu = Assert.Single(Find.WindowStack.Windows.OfType<FloatMenu>());
        menu.options.Single(o => o.Label == "只传气血").Chosen();
        Assert.True(Find.Targeter.ClickTarget(host));
        TestHost.Tick(1);
        // Only qi-blood passes: the host goes from 100 to 600 with the user's 500. The user keeps
        // its name and PoXu realm, with qi-blood at 0.
        Assert.Equal(600f, hostQi.qiBlood);
        Assert.Equal(("Li", "PoXu", 0f), (pawn.Name.ToStringShort, TestHost.QiBlood(pawn).realm.defName, TestHost.QiBlood(pawn).qiBlood));
    }
}
