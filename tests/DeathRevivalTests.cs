/*
 * Tests revival of order-6 fighters, spirit doubles, and the breakthrough that a grave wound plus
 * a kill can trigger. Deaths come from Kill or from a lost vital part. Time is advanced with
 * TestHost.Tick, and results are read from Dead, the corpse list and qi-blood fields. One case
 * saves and loads in the middle of the wait to show that the pending revival survives it.
 */
using System.Linq;
using UnityEngine;
using RimWorld;
using Verse;
using Wudao;
using Xunit;

public class DeathRevivalTests
{
    [Fact]
    public void TwoRealmSixCorpsesWithNoChargesAreBothRevivedInOnePass()
    {
        TestHost.NewGame();
        var pawns = new[] { TestHost.Colonist("A", 12, 5, 5), TestHost.Colonist("B", 12, 8, 8) };
        // Even with no charges, both order-6 pawns come back on the first 600-tick pass and leave
        // no corpses.
        foreach (var p in pawns) TestHost.Fighter(p, 6).revivalCharges = 0;
        foreach (var p in pawns) p.Kill(null);
        Assert.All(pawns, p => Assert.True(p.Dead));
        Assert.Equal(2, TestHost.Map.listerThings.ThingsInGroup(ThingRequestGroup.Corpse).Count);

        TestHost.Tick(600);
        Assert.All(pawns, p => Assert.False(p.Dead));
        Assert.Empty(TestHost.Map.listerThings.ThingsInGroup(ThingRequestGroup.Corpse));
    }

    [Fact]
    public void ARevivalChargeBringsARealmSixFighterBackAfterItsWait()
    {
        TestHost.NewGame();
        var pawn = TestHost.Colonist("A", 12, 5, 5);
        var qi = TestHost.Fighter(pawn, 6);
        qi.revivalCharges = 2;
        pawn.Kill(null);
        // With 2 charges the pawn is still dead at tick 100 and alive by tick 300 across a save
        // and load, with one charge spent.
        TestHost.Tick(100);
        Assert.True(pawn.Dead);
        TestHost.SaveAndLoad();
        TestHost.Tick(200);
        // The pawn is fetched again by name after the load instead of reusing the earlier
        // reference.
        pawn = TestHost.Named("A");
        Assert.False(pawn.Dead);
        Assert.Equal(1, TestHost.QiBlood(pawn).revivalCharges);
    }

    [Fact]
    public void AFighterKilledByALostVitalPartIsStoodUpWholeByACharge()
    {
        TestHost.NewGame();
        var pawn = TestHost.Colonist("Heartless", 12, 5, 5);
        TestHost.Fighter(pawn, 6).revivalCharges = 1;
        var heart = pawn.RaceProps.body.AllParts.First(p => p.def.defName == "Heart");
        // Losing the heart kills at once; after 300 ticks the pawn is mobile again, still order 6,
        // with its single charge used.
        pawn.health.AddHediff(HediffMaker.MakeHediff(HediffDefOf.MissingBodyPart, pawn, heart));
        Assert.True(pawn.Dead);
        TestHost.Tick(300);
        Assert.Equal(PawnHealthState.Mobile, pawn.health.State);
        Assert.Equal((6, 0), (TestHost.QiBlood(pawn).realm.order, TestHost.QiBlood(pawn).revivalCharges));
        Assert.Empty(TestHost.Map.listerThings.ThingsInGroup(ThingRequestGroup.Corpse));
    }

    /// <summary>
    /// Uses the body's spirit command, ticks once, and returns the only spawned pawn that carries
    /// WudaoYuanShen.
    /// </summary>
    private static Pawn SummonSpirit(Pawn pawn, int order = 4)
    {
        TestHost.Fighter(pawn, order);
        TestHost.Command(pawn, "元神出窍").ProcessInput(Event.current);
        TestHost.Tick(1);
        return TestHost.Map.mapPawns.AllPawnsSpawned.Single(p => p.health.hediffSet.HasHediff(TestHost.Hediff("WudaoYuanShen")));
    }

    [Fact]
    public void SpiritDoublesAreDrawnSeeThroughCountDownAndGoBackOnRecall()
    {
        TestHost.NewGame();
        var pawn = TestHost.Colonist("Li", 12, 5, 5);
        var spirit = SummonSpirit(pawn);
        // Every rendered line of the double is marked invisible, while the body still draws a
        // shadow.
        Assert.All(spirit.renderer.RenderPawnAt(spirit.DrawPos), line => Assert.Contains("(invisible)", line));
        Assert.Contains(pawn.renderer.RenderPawnAt(pawn.DrawPos), line => line.StartsWith("Shadow"));

        spirit.health.AddHediff(HediffMaker.MakeHediff(TestHost.Hediff("Anesthetic"), spirit));
        spirit.drafter.Drafted = true;
        string Recall() => spirit.GetGizmos().OfType<Command_Action>().Single(c => c.defaultLabel.StartsWith("元神归体")).defaultLabel;
        // The recall label is read before and after 600 ticks; a change in it is taken as its
        // countdown.
        string before = Recall();
        TestHost.Tick(600);
        Assert.NotEqual(before, Recall());
        Assert.False(spirit.health.hediffSet.HasHediff(TestHost.Hediff("Anesthetic")));

        // Recalling destroys the double and leaves no corpse.
        spirit.GetGizmos().OfType<Command_Action>().Single(c => c.defaultLabel.StartsWith("元神归体")).ProcessInput(Event.current);
        Assert.True(spirit.Destroyed);
        Assert.Empty(TestHost.Map.listerThings.ThingsInGroup(ThingRequestGroup.Corpse));
    }

    [Fact]
    public void AKilledSpiritDoubleLeavesNoBodyWhileARealmFiveBodyStays()
    {
        // For orders 4 to 6 a killed double leaves no corpse; the body case then runs in the
        // order-6 game left by the last pass of the loop.
        foreach (int order in new[] { 4, 5, 6 })
        {
            TestHost.NewGame();
            var spirit = SummonSpirit(TestHost.Colonist("Li", 12, 5, 5), order);
            spirit.Kill(null);
            Assert.Empty(TestHost.Map.listerThings.ThingsInGroup(ThingRequestGroup.Corpse));
        }
        var body = TestHost.Colonist("Body", 12, 8, 8);
        TestHost.Fighter(body, 5);
        body.Kill(null);
        // Even with its corpse destroyed, the order-5 body ends with exactly one corpse, at its
        // own cell (8, 8).
        body.Corpse.Destroy();
        Assert.Equal(new IntVec3(8, 0, 8), TestHost.Map.listerThings.ThingsInGroup(ThingRequestGroup.Corpse).Single().Position);
    }

    [Fact]
    public void AGravelyWoundedFighterKillingAStrongFoeMayBreakThrough()
    {
        TestHost.NewGame();
        var pawn = TestHost.Colonist("Li", 12, 5, 5);
        var qi = TestHost.Fighter(pawn, 1);
        qi.qiBlood = 1e6f;
        qi.combatExp = 1e6f;
        var kept = new[] { "Torso", "Neck", "Head", "Skull", "Brain", "Heart" };
        // Removes every part except the six kept ones, skipping any already missing, then cuts the
        // core part for 75% of its max health so summary health is at most 0.2.
        foreach (var part in pawn.RaceProps.body.AllParts.Where(p => !kept.Contains(p.def.defName)).ToList())
            if (!pawn.health.hediffSet.PartIsMissing(part))
                pawn.health.AddHediff(HediffMaker.MakeHediff(TestHost.Hediff("MissingBodyPart"), pawn), part);
        var cut = HediffMaker.MakeHediff(TestHost.Hediff("Cut"), pawn);
        cut.Severity = pawn.RaceProps.body.corePart.def.GetMaxHealth(pawn) * 0.75f;
        pawn.health.AddHediff(cut, pawn.RaceProps.body.corePart);
        Assert.True(pawn.health.summaryHealth.SummaryHealthPercent <= 0.2f);
        // With one forced value, killing Foe with Li as instigator moves Li from MingJin to AnJin.
        Rand.forcedValues.Enqueue(0f);
        TestHost.Enemy("Foe", 6, 5).Kill(new DamageInfo(DamageDefOf.Cut, 10f, 0f, -1f, pawn));
        Assert.Equal("AnJin", qi.realm.defName);
        Assert.True(TestHost.Logged("Wudao.DeathBreakthrough".Translate("Li", qi.realm.label)));
    }
}
