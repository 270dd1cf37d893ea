/*
 * Tests how qi-blood fighters interact with damage: combat experience from hits, reflection,
 * knockback collisions and dark-jin internal scars. Each case starts a new game, places pawns by
 * cell, sets realm order and passive levels directly, and reads the results from the fighter's
 * state or from damage lines in Log.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using Wudao;
using Xunit;

public class CombatTests
{
    [Fact]
    public void FightersHitGivesCombatExpOnceAtThe600TickPass()
    {
        TestHost.NewGame();
        WudaoMod.Settings.combatExpMultiplier = 2f;
        var fighter = TestHost.Colonist("Li", 12, 5, 5);
        var enemy = TestHost.Enemy("Bandit", 6, 5);
        var qi = TestHost.Fighter(fighter, 1);
        float before = qi.combatExp;

        // The hit alone credits nothing; 10 × 0.1 × 2 × comprehension arrives on the 600-tick
        // pass, and the next pass adds nothing more.
        enemy.TakeDamage(new DamageInfo(DamageDefOf.Cut, 10f, instigator: fighter));
        Assert.Equal(before, qi.combatExp);
        Assert.True(enemy.health.hediffSet.PainTotal > 0f);
        TestHost.Tick(600);
        Assert.Equal(before + 10f * 0.1f * 2f * qi.comprehension, qi.combatExp, 3);
        TestHost.Tick(600);
        Assert.Equal(before + 10f * 0.1f * 2f * qi.comprehension, qi.combatExp, 3);

        // The second hit's gain must show up in the loaded pawn across the save and load, with no
        // further ticks.
        enemy.TakeDamage(new DamageInfo(DamageDefOf.Cut, 10f, instigator: fighter));
        TestHost.SaveAndLoad();
        var loaded = TestHost.QiBlood(TestHost.Named("Li"));
        Assert.Equal(before + 2f * 10f * 0.1f * 2f * qi.comprehension, loaded.combatExp, 3);
    }

    [Fact]
    public void AReflectingFighterTakesLessAndSendsTheHitBackOnlyToALowerRealm()
    {
        TestHost.NewGame();
        var fighter = TestHost.Colonist("Li", 12, 5, 5);
        var qi = TestHost.Fighter(fighter, 6);
        qi.passiveLevels["Reflect"] = 5;
        var enemy = TestHost.Enemy("Raider", 6, 5);
        var peer = TestHost.Colonist("Peer", 12, 5, 6);
        TestHost.Fighter(peer, 6);

        // Forced 0 for the reflection roll: Li, order 6 with Reflect 5, takes 3.0 of the 10 and
        // the Raider takes the full 10.0 back.
        Rand.forcedValues.Enqueue(0f);
        fighter.TakeDamage(new DamageInfo(DamageDefOf.Cut, 10f, instigator: enemy));
        Assert.True(TestHost.Logged("[damage] Raider took 10.0 Cut from Li"));
        Assert.True(TestHost.Logged("[damage] Li took 3.0 Cut from Raider"));

        Rand.forcedValues.Enqueue(0f);
        // Peer is also order 6, so nothing is sent back to it.
        fighter.TakeDamage(new DamageInfo(DamageDefOf.Cut, 10f, instigator: peer));
        Assert.False(TestHost.Logged("[damage] Peer took"));
    }

    [Fact]
    public void AKnockbackPunchOnABackedTargetGivesOneCollision()
    {
        TestHost.NewGame();
        var fighter = TestHost.Colonist("Pusher", 12, 5, 5);
        TestHost.Fighter(fighter, 3).passiveLevels["Knockback"] = 9;
        var target = TestHost.Enemy("Front", 6, 5);
        TestHost.Enemy("Back", 7, 5);

        // Knockback 9 on a blunt hit of 9: Front, backed by Back in the next cell, and Back each
        // log exactly one 20.0 hit, and Front survives.
        target.TakeDamage(new DamageInfo(DamageDefOf.Blunt, 9f, instigator: fighter));
        Assert.Single(Log.Lines, l => l.Contains("[damage] Front took 20.0 Blunt"));
        Assert.Single(Log.Lines, l => l.Contains("[damage] Back took 20.0 Blunt"));
        Assert.False(target.Dead);

        var diagonal = TestHost.Enemy("Diagonal", 4, 4);
        // Pushed from (4,4), away from Pusher at (5,5), the enemy goes diagonally to the map
        // corner (0,0).
        diagonal.TakeDamage(new DamageInfo(DamageDefOf.Blunt, 9f, instigator: fighter));
        Assert.Equal(new IntVec3(0, 0, 0), diagonal.Position);
    }

    [Fact]
    public void DarkJinScarsEveryOrganStillThereAndNothingOnABlockedHit()
    {
        TestHost.NewGame();
        var fighter = TestHost.Colonist("Li", 12, 5, 5);
        TestHost.Fighter(fighter, 2).passiveLevels["DarkJin"] = 16;
        var kidneyless = TestHost.Enemy("NoKidney", 4, 5);
        var kidney = kidneyless.RaceProps.body.AllParts.First(p => p.def.defName == "Kidney");
        kidneyless.health.AddHediff(HediffMaker.MakeHediff(HediffDefOf.MissingBodyPart, kidneyless, kidney));
        var whole = TestHost.Enemy("Whole", 6, 5);
        var guard = TestHost.Colonist("Guard", 12, 5, 6);
        TestHost.Fighter(guard, 4).passiveLevels["Vajra"] = 2;
        IEnumerable<BodyPartRecord> Scarred(Pawn p) => p.health.hediffSet.hediffs.OfType<Hediff_InternalScar>().Select(h => h.Part).Distinct();

        // With DarkJin 16, a 1-point blunt hit scars 9 organs on an intact pawn and 8 once the
        // kidney is gone; Guard, with Vajra 2, gets none.
        foreach (var victim in new[] { kidneyless, whole, guard })
            victim.TakeDamage(new DamageInfo(DamageDefOf.Blunt, 1f, instigator: fighter));
        Assert.Equal(8, Scarred(kidneyless).Count());
        Assert.DoesNotContain(kidney, Scarred(kidneyless));
        Assert.Equal(9, Scarred(whole).Count());
        Assert.Empty(Scarred(guard));
    }
}
