/*
 * Tests becoming a fighter through the WudaoManual float-menu option, the per-tick companion
 * effects of a realm, and the stat boosts qi blood gives. Pawns come from TestHost.Colonist by
 * name, a level that the manual's level-20 check reads, and a cell. TestHost.Fighter then makes
 * them fighters of a given realm order.
 */
using System.Linq;
using RimWorld;
using Verse;
using Wudao;
using Xunit;

public class CultivationTests
{
    [Fact]
    public void ReadingTheManualMakesAFighterAndConsumesIt()
    {
        TestHost.NewGame();
        var pawn = TestHost.Colonist("Li", 20, 5, 5);
        var manual = TestHost.SpawnThing("WudaoManual", 6, 5);
        var second = TestHost.SpawnThing("WudaoManual", 4, 5);

        FloatMenuMakerMap.ChoicesFor(manual, pawn).Single(o => o.Label == "阅读").Chosen();
        // Right after choosing, before any tick, the second manual already offers only the
        // already-a-fighter option.
        Assert.Contains("已是武者", FloatMenuMakerMap.ChoicesFor(second, pawn).Single().Label);
        TestHost.Tick(1);

        var qi = QiBloodSystem.GetQiBlood(pawn);
        Assert.Equal("MingJin", qi.realm.defName);
        Assert.True(manual.Destroyed);
        Assert.True(TestHost.Logged("Li 研读武道秘籍"));
    }

    [Fact]
    public void ManualRefusesWeakPawnsAndFighters()
    {
        TestHost.NewGame();
        var weak = TestHost.Colonist("Weak", 19, 5, 5);
        var fighter = TestHost.Colonist("Old", 20, 7, 5);
        TestHost.Fighter(fighter, 1);
        var manual = TestHost.SpawnThing("WudaoManual", 6, 5);

        // 19 is one short of the level 20 named in the disabled label; choosing it anyway must
        // neither create qi blood nor use up the manual.
        var weakOption = FloatMenuMakerMap.ChoicesFor(manual, weak).Single(o => o.Label.StartsWith("阅读"));
        Assert.True(weakOption.Disabled);
        Assert.Contains("格斗技能不足20级", weakOption.Label);
        Assert.Contains("已是武者", FloatMenuMakerMap.ChoicesFor(manual, fighter).Single(o => o.Label.StartsWith("阅读")).Label);
        weakOption.Chosen();
        Assert.Null(QiBloodSystem.GetQiBlood(weak));
        Assert.False(manual.Destroyed);
    }

    [Fact]
    public void TickingAddsCompanionHediffsByRealmAndCountsDownCooldowns()
    {
        TestHost.NewGame();
        var pawn = TestHost.Colonist("Li", 12, 5, 5);
        var qi = TestHost.Fighter(pawn, 6);
        qi.unlockedTechniques.Add("DarkJinStrike");
        // A 5-tick cooldown is gone after exactly 5 ticks.
        qi.SetCooldown("HandBlade", 5);
        TestHost.Tick(5);
        Assert.False(qi.IsOnCooldown("HandBlade"));

        TestHost.Tick(600);
        foreach (var def in new[] { "WudaoVajraBody", "WudaoImmovable", "WudaoWuFaWuNian", "WudaoQiBloodStats" })
            Assert.NotNull(pawn.health.hediffSet.GetFirstHediffOfDef(TestHost.Hediff(def)));
        // At order 6 the 600-tick pass adds the four hediffs and drops DarkJinStrike from the
        // unlocked list; over 7200 more ticks food rises above half.
        Assert.DoesNotContain("DarkJinStrike", qi.unlockedTechniques);
        pawn.needs.food.CurLevel = 0.5f;
        TestHost.Tick(7200);
        Assert.True(pawn.needs.food.CurLevelPercentage > 0.5f);

        // Setting the realm back to order 3 removes two of those hediffs at the next pass.
        qi.realm = RealmProgression.GetRealmByOrder(3);
        TestHost.Tick(600);
        Assert.Null(pawn.health.hediffSet.GetFirstHediffOfDef(TestHost.Hediff("WudaoVajraBody")));
        Assert.Null(pawn.health.hediffSet.GetFirstHediffOfDef(TestHost.Hediff("WudaoWuFaWuNian")));
    }

    [Fact]
    public void QiBloodRaisesThePawnsStats()
    {
        TestHost.NewGame();
        var plain = TestHost.Colonist("Plain", 12, 5, 5);
        var pawn = TestHost.Colonist("Li", 12, 8, 8);
        TestHost.Fighter(pawn, 6);
        TestHost.Tick(600);
        // Plain, who has no qi blood, is the baseline for each stat.
        Assert.True(pawn.GetStatValue(StatDefOf.MoveSpeed) > plain.GetStatValue(StatDefOf.MoveSpeed));
        Assert.True(pawn.GetStatValue(StatDefOf.IncomingDamageFactor) < plain.GetStatValue(StatDefOf.IncomingDamageFactor));
        Assert.True(pawn.GetStatValue(StatDefOf.MentalBreakThreshold) < plain.GetStatValue(StatDefOf.MentalBreakThreshold));
        Assert.True(pawn.RaceProps.body.corePart.def.GetMaxHealth(pawn) > plain.RaceProps.body.corePart.def.GetMaxHealth(plain));
    }
}
