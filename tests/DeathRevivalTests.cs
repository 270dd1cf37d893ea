using System.Linq;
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
        foreach (var p in pawns) TestHost.Fighter(p, 6).revivalCharges = 0;
        foreach (var p in pawns) p.Kill(null);
        Assert.All(pawns, p => Assert.True(p.Dead));
        Assert.Equal(2, TestHost.Map.listerThings.ThingsInGroup(ThingRequestGroup.Corpse).Count);

        TestHost.Tick(600);
        Assert.All(pawns, p => Assert.False(p.Dead));
        Assert.Empty(TestHost.Map.listerThings.ThingsInGroup(ThingRequestGroup.Corpse));
    }
}
