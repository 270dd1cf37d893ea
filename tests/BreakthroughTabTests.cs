/*
 * Tests the breakthrough roll and the qi-blood inspector tab, each case in a fresh game. Open
 * selects the pawn, finds its ITab_QiBlood among the def's resolved tabs and draws one recorded
 * frame. ClickAndRedraw clicks a drawn label and then draws the next frame, so state asserts see
 * the click and UIRecorder lookups see the redrawn tab. Random outcomes are fixed by queueing
 * values on Rand.forcedValues before the call that draws them.
 */
using System.Linq;
using RimWorld;
using Verse;
using Wudao;
using Xunit;

public class BreakthroughTabTests
{
    private static ITab_QiBlood Open(Pawn pawn)
    {
        Find.Selector.Select(pawn);
        var tab = pawn.def.inspectorTabsResolved.OfType<ITab_QiBlood>().First();
        UIRecorder.BeginFrame();
        tab.DoTabGUI();
        return tab;
    }

    private static void ClickAndRedraw(ITab_QiBlood tab, string label)
    {
        // Fails naming the label when it was not drawn in the current frame, instead of redrawing
        // as if the click happened.
        Assert.True(UIRecorder.Click(label), label + " not drawn");
        UIRecorder.BeginFrame();
        tab.DoTabGUI();
    }

    /// <summary>
    /// Sets qi blood to the realm's cap and combat experience to five times that cap, the state
    /// these cases use before an attempt.
    /// </summary>
    private static Hediff_QiBlood Ready(Pawn pawn, int order)
    {
        var qi = TestHost.Fighter(pawn, order);
        qi.qiBlood = qi.realm.qiBloodCap;
        qi.combatExp = qi.realm.qiBloodCap * 5f;
        return qi;
    }

    [Fact]
    public void BreakthroughButtonSucceedsIntoNextRealm()
    {
        TestHost.NewGame();
        var pawn = TestHost.Colonist("Li", 20, 5, 5);
        var qi = Ready(pawn, 2);
        var tab = Open(pawn);
        // With forced 0 the order-2 fighter succeeds into HuaJin and its combat experience resets
        // to 0.
        Rand.forcedValues.Enqueue(0f);
        ClickAndRedraw(tab, "突破");
        Assert.Equal("HuaJin", qi.realm.defName);
        Assert.Equal(0f, qi.combatExp);
        Assert.True(TestHost.Logged("Li 突破成功，踏入化劲境界！"));
        Assert.NotNull(UIRecorder.Find("化劲"));
    }

    [Fact]
    public void FailedBreakthroughCanRegressAndDeviate()
    {
        TestHost.NewGame();
        var pawn = TestHost.Colonist("Li", 20, 5, 5);
        var qi = Ready(pawn, 3);
        // fail the breakthrough, regress, deviate, lightest outcome
        foreach (var v in new[] { 0.99f, 0f, 0f, 0f }) Rand.forcedValues.Enqueue(v);
        Assert.False(RealmProgression.TryBreakthrough(pawn));
        Assert.Equal("AnJin", qi.realm.defName);
        // Regressing to AnJin leaves qi blood at 200 × 0.5 × 0.2 = 20.
        Assert.Equal(200f * 0.5f * 0.2f, qi.qiBlood, 3);
        Assert.True(TestHost.Logged("突破失败，修为倒退至 暗劲"));
        Assert.True(TestHost.Logged("Li 走火入魔！"));
        Assert.True(TestHost.Logged("[thought] Li gains DebugBad"));
    }

    [Fact]
    public void FailureWithDeviationOffOnlyCutsQiBlood()
    {
        TestHost.NewGame();
        WudaoMod.Settings.deviationEnabled = false;
        var pawn = TestHost.Colonist("Li", 20, 5, 5);
        var qi = Ready(pawn, 1);
        foreach (var v in new[] { 0.99f, 0f, 0f }) Rand.forcedValues.Enqueue(v);
        // The log count is taken first so the negative check scans only lines this attempt wrote.
        int before = Log.Lines.Count;
        Assert.False(RealmProgression.TryBreakthrough(pawn));
        Assert.Equal("MingJin", qi.realm.defName);
        Assert.Equal(30f, qi.qiBlood, 3);
        Assert.True(TestHost.Logged("Li 突破失败，气血受损。"));
        Assert.DoesNotContain(Log.Lines.Skip(before), l => l.Contains("走火入魔"));
    }

    [Fact]
    public void TabShowsRealmCardAndSetsPriorityAndDrainRatio()
    {
        TestHost.NewGame();
        var pawn = TestHost.Colonist("Li", 20, 5, 5);
        var qi = TestHost.Fighter(pawn, 1);
        var tab = Open(pawn);
        Assert.NotNull(UIRecorder.Find("明劲"));
        // A fresh order-1 fighter shows its realm card but no breakthrough button, and no
        // drain-ratio row until QiDrain is unlocked.
        Assert.Null(UIRecorder.Find("突破"));
        Assert.Null(UIRecorder.Find("噬身比例"));
        ClickAndRedraw(tab, "冥想");
        Assert.True(qi.preferMeditation);
        qi.unlockedTechniques.Add("QiDrain");
        // Unlocking changes what is drawn, so a new frame is needed before the 50% option can be
        // clicked; it sets index 2.
        UIRecorder.BeginFrame();
        tab.DoTabGUI();
        ClickAndRedraw(tab, "50%");
        Assert.Equal(2, qi.drainRatioIndex);
    }

    [Fact]
    public void TechniquePageUpgradesByCombatExpRefundsAndHidesPerPawn()
    {
        TestHost.NewGame();
        var pawn = TestHost.Colonist("Li", 12, 5, 5);
        var qi = TestHost.Fighter(pawn, 3);
        qi.combatExp = 1000f;
        var tab = Open(pawn);
        ClickAndRedraw(tab, "武  学");
        var row = UIRecorder.Find("冲锋  Lv.");
        Assert.Equal(1, qi.techLevels["Charge"]);
        // The row origin is taken as 48 left and 6 above the name label; the click offsets below
        // are relative to it.
        float x = row.rect.x - 48f, y = row.rect.y - 6f;
        void ClickRow(float dx, float dy)
        {
            UIRecorder.ClickAt(new UnityEngine.Vector2(x + dx, y + dy));
            UIRecorder.BeginFrame();
            tab.DoTabGUI();
        }

        // Upgrade: level 1 to 2 costs 100 (1000 to 900); the downgrade below refunds 70 (900 to
        // 970), and a second downgrade at level 1 changes nothing.
        ClickRow(434f + 35f, 26f);
        Assert.Equal(2, qi.techLevels["Charge"]);
        Assert.Equal(900f, qi.combatExp, 3);
        ClickRow(384f + 22f, 26f);
        Assert.Equal(1, qi.techLevels["Charge"]);
        Assert.Equal(970f, qi.combatExp, 3);
        ClickRow(384f + 22f, 26f);
        Assert.Equal((1, 970f), (qi.techLevels["Charge"], qi.combatExp));
        // The small toggle near the row's left edge sets a per-pawn override that hides the
        // technique.
        ClickRow(24f + 9f, 17f);
        Assert.False(qi.techVisibilityOverrides["Charge"]);
        Assert.False(qi.IsTechniqueVisible("Charge"));
    }
}
