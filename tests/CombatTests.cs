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

        enemy.TakeDamage(new DamageInfo(DamageDefOf.Cut, 10f, instigator: fighter));
        Assert.Equal(before, qi.combatExp);
        TestHost.Tick(600);
        Assert.Equal(before + 10f * 0.1f * 2f * qi.comprehension, qi.combatExp, 3);
        TestHost.Tick(600);
        Assert.Equal(before + 10f * 0.1f * 2f * qi.comprehension, qi.combatExp, 3);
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

        Rand.forcedValues.Enqueue(0f);
        fighter.TakeDamage(new DamageInfo(DamageDefOf.Cut, 10f, instigator: enemy));
        Assert.True(TestHost.Logged("[damage] Raider took 10.0 Cut from Li"));
        Assert.True(TestHost.Logged("[damage] Li took 3.0 Cut from Raider"));

        Rand.forcedValues.Enqueue(0f);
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

        target.TakeDamage(new DamageInfo(DamageDefOf.Blunt, 9f, instigator: fighter));
        Assert.Single(Log.Lines, l => l.Contains("[damage] Front took 20.0 Blunt"));
        Assert.Single(Log.Lines, l => l.Contains("[damage] Back took 20.0 Blunt"));
        Assert.False(target.Dead);
    }
}
