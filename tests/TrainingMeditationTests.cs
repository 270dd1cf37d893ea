/*
 * Drives the training hall and meditation room through the pawn's float menu. Choosing the hall
 * option starts a training job that raises qi-blood over 900 ticks, and a pawn without qi-blood
 * sees that option disabled. The meditation option appears only while drafted and yields combat
 * experience over 1300 ticks.
 */
using System.Linq;
using RimWorld;
using Verse;
using Wudao;
using Xunit;

public class TrainingMeditationTests
{
    [Fact]
    public void TrainingInTheHallRaisesQiBlood()
    {
        TestHost.NewGame();
        var pawn = TestHost.Colonist("Li", 12, 5, 5);
        var qi = TestHost.Fighter(pawn, 1);
        var hall = TestHost.SpawnThing("WudaoTrainingHall", 8, 8);

        FloatMenuMakerMap.ChoicesFor(hall, pawn).Single(o => o.Label == "练武").Chosen();
        Assert.Equal("WudaoTraining", pawn.CurJob.def.defName);
        TestHost.Tick(900);
        Assert.True(qi.qiBlood > 0f);
    }

    [Fact]
    public void TrainingHallRefusesNonFighters()
    {
        TestHost.NewGame();
        var pawn = TestHost.Colonist("Li", 12, 5, 5);
        var hall = TestHost.SpawnThing("WudaoTrainingHall", 8, 8);
        // Matched by prefix rather than equality, so the option is found even if its disabled
        // label is longer.
        Assert.True(FloatMenuMakerMap.ChoicesFor(hall, pawn).Single(o => o.Label.StartsWith("练武")).Disabled);
    }

    [Fact]
    public void MeditatingWhenDraftedTurnsIntoCombatExp()
    {
        TestHost.NewGame();
        var pawn = TestHost.Colonist("Li", 12, 5, 5);
        var qi = TestHost.Fighter(pawn, 1);
        var room = TestHost.SpawnThing("WudaoMeditationRoom", 8, 8);
        // Undrafted, the room offers no meditation option.
        Assert.DoesNotContain(FloatMenuMakerMap.ChoicesFor(room, pawn), o => o.Label == "冥想");

        pawn.drafter.Drafted = true;
        FloatMenuMakerMap.ChoicesFor(room, pawn).Single(o => o.Label == "冥想").Chosen();
        Assert.Equal("WudaoMeditate", pawn.CurJob.def.defName);
        TestHost.Tick(1300);
        Assert.True(qi.combatExp > 0f);
    }
}
