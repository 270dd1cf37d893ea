// The mod settings window and its saved file; a game saved and loaded.
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Wudao;
using Xunit;

public class SettingsSaveTests
{
    /// <summary>
    /// Single() throws if the mod handle is missing or registered more than once.
    /// </summary>
    private static WudaoMod Mod => LoadedModManager.ModHandles.OfType<WudaoMod>().Single();

    /// <summary>
    /// Each frame starts a fresh recording, so Drawn and Find only see the latest draw; any change
    /// needs a Draw before it can be checked.
    /// </summary>
    private static void Draw()
    {
        UIRecorder.BeginFrame();
        Mod.DoSettingsWindowContents(new Rect(0f, 0f, 600f, 900f));
    }

    /// <summary>
    /// The label doubles as the failure message, and the redraw records what the click changed.
    /// </summary>
    private static void ClickAndDraw(string label)
    {
        Assert.True(UIRecorder.Click(label), label);
        Draw();
    }

    /// <summary>
    /// A second Mod on the same content pack, used only to read the settings file back into a new
    /// settings object.
    /// </summary>
    private class ReloadHost : Mod
    {
        public ReloadHost(ModContentPack content) : base(content) { }
    }

    [Fact]
    public void SettingsWindowSlidersSetMultipliersClampedToTheirRange()
    {
        TestHost.NewGame();
        Assert.Equal("武道", Mod.SettingsCategory());
        Draw();
        var sliders = UIRecorder.Drawn.Where(e => e.kind == "slider").ToList();
        // Five sliders with the reset defaults, where deviation is enabled; with it disabled the
        // window draws four.
        Assert.Equal(5, sliders.Count);
        Assert.All(WudaoMod.TechniqueNames.Values, name => Assert.NotNull(UIRecorder.Find("[x] " + name)));

        // Dragging the first slider to 25 stores 10, so training speed is clamped at 10. The
        // stored value is checked only after a draw following the slider move.
        UIRecorder.SetSliderAt(sliders[0].rect.center, 25f);
        Draw();
        Assert.Equal(10f, WudaoMod.Settings.trainingSpeedMultiplier);
        // The label is checked only after one more draw, which records the new value as 10.0.
        Draw();
        Assert.NotNull(UIRecorder.Find("修炼速度: 10.0"));
        // The fourth slider, taken from a fresh recording, is pushed to 0 and stored as 0.1, the
        // combat experience lower bound. The breakthrough multiplier stays at its default of 1.
        UIRecorder.SetSliderAt(UIRecorder.Drawn.Where(e => e.kind == "slider").ElementAt(3).rect.center, 0f);
        Draw();
        Assert.Equal(0.1f, WudaoMod.Settings.combatExpMultiplier);
        Assert.Equal(1f, WudaoMod.Settings.breakthroughChanceMultiplier);
    }

    [Fact]
    public void DeviationToggleHidesChanceSliderAndKeepsItsValue()
    {
        TestHost.NewGame();
        // Set directly to 3 so the test can check that hiding and showing the slider keeps this
        // value.
        WudaoMod.Settings.deviationChanceMultiplier = 3f;
        Draw();
        Assert.NotNull(UIRecorder.Find("走火入魔概率: 3.0"));
        ClickAndDraw("启用走火入魔");
        Assert.False(WudaoMod.Settings.deviationEnabled);
        // With deviation off, the chance label is not drawn and the slider count falls from five
        // to four.
        Assert.Null(UIRecorder.Find("走火入魔概率"));
        Assert.Equal(4, UIRecorder.Drawn.Count(e => e.kind == "slider"));
        ClickAndDraw("启用走火入魔");
        Assert.True(WudaoMod.Settings.deviationEnabled);
        Assert.NotNull(UIRecorder.Find("走火入魔概率: 3.0"));
    }

    [Fact]
    public void TechniqueCheckboxHidesTechniqueAndResetRestoresEverything()
    {
        TestHost.NewGame();
        // Melee 20 at (5,5), given the order 1 realm, which includes the technique toggled below.
        var pawn = TestHost.Colonist("甲", 20, 5, 5);
        var qi = TestHost.Fighter(pawn, 1);
        Draw();
        // Clicking the checkbox turns the technique off globally. The pawn's qi-blood then reports
        // it hidden, while another technique stays visible.
        ClickAndDraw("三阴戮妖刀");
        Assert.NotNull(UIRecorder.Find("[ ] 三阴戮妖刀"));
        Assert.False(qi.IsTechniqueVisible("HandBlade"));
        Assert.True(qi.IsTechniqueVisible("RemoteStrike"));
        // A per-pawn override of true wins over the global setting being off.
        qi.techVisibilityOverrides["HandBlade"] = true;
        Assert.True(qi.IsTechniqueVisible("HandBlade"));

        // Non-default values set just before reset give it something to restore.
        WudaoMod.Settings.techniqueDamageMultiplier = 4f;
        WudaoMod.Settings.deviationEnabled = false;
        Draw();
        ClickAndDraw("恢复默认");
        Assert.Equal(1f, WudaoMod.Settings.techniqueDamageMultiplier);
        Assert.True(WudaoMod.Settings.deviationEnabled);
        // Reset refills the visibility map with 14 entries, every one true.
        Assert.Equal(14, WudaoMod.Settings.techniqueVisibility.Count);
        Assert.All(WudaoMod.Settings.techniqueVisibility.Values, Assert.True);
        Draw();
        Assert.NotNull(UIRecorder.Find("[x] 三阴戮妖刀"));
    }

    [Fact]
    public void WrittenSettingsReloadFromTheSettingsFile()
    {
        TestHost.NewGame();
        var s = WudaoMod.Settings;
        s.trainingSpeedMultiplier = 2.5f; s.breakthroughChanceMultiplier = 0.5f; s.techniqueDamageMultiplier = 3f;
        s.combatExpMultiplier = 7f; s.deviationEnabled = false; s.deviationChanceMultiplier = 4f;
        // Only QiSteal is turned off, so the reloaded file must read it false and an untouched
        // entry such as HandBlade true.
        s.techniqueVisibility["QiSteal"] = false;
        Mod.WriteSettings();
        // The new host reads its own settings object from the file WriteSettings just wrote.
        // NotSame proves the values did not come from the live instance.
        var loaded = new ReloadHost(Mod.Content).GetSettings<WudaoSettings>();
        Assert.NotSame(s, loaded);
        Assert.Equal((2.5f, 0.5f, 3f, 7f, false, 4f),
            (loaded.trainingSpeedMultiplier, loaded.breakthroughChanceMultiplier, loaded.techniqueDamageMultiplier,
             loaded.combatExpMultiplier, loaded.deviationEnabled, loaded.deviationChanceMultiplier));
        Assert.False(loaded.techniqueVisibility["QiSteal"]);
        Assert.True(loaded.techniqueVisibility["HandBlade"]);
        Assert.Empty(Log.Errors);
    }

    [Fact]
    public void AGameSavedAndLoadedKeepsTheCultivationState()
    {
        TestHost.NewGame();
        var pawn = TestHost.Colonist("Li", 12, 5, 5);
        var enemy = TestHost.Enemy("Foe", 8, 5);
        var qi = TestHost.Fighter(pawn, 6);
        TestHost.Tick(600);
        // Distinct values for each saved field, so any field the save round trip drops makes the
        // state strings differ.
        qi.qiBlood = 123.5f; qi.combatExp = 45f; qi.boneTalent = 3.5f; qi.revivalCharges = 3;
        qi.techLevels["Charge"] = 2;
        qi.techVisibilityOverrides["QiSteal"] = false;
        qi.SetCooldown("Technique_Charge", 500);
        // These hediffs point back at the fighter, so the load must rebuild those references to
        // the reloaded pawn.
        var control = (Hediff_NeuralControl)HediffMaker.MakeHediff(TestHost.Hediff("WudaoNeuralControl"), enemy);
        control.controller = pawn;
        enemy.health.AddHediff(control);
        var force = (Hediff_ExplosionForce)HediffMaker.MakeHediff(TestHost.Hediff("WudaoExplosionForce"), enemy);
        force.stacks = 2; force.sourcePawn = pawn;
        enemy.health.AddHediff(force);
        ApprenticeshipRelation.SetMaster(enemy, pawn);

        // Everything is looked up by name on each call because loading creates new pawn and hediff
        // objects. All fields are flattened into one string so a single equality covers them all.
        string State()
        {
            var q = TestHost.QiBlood(TestHost.Named("Li"));
            var set = TestHost.Named("Foe").health.hediffSet;
            var aura = (Hediff_BladeAura)TestHost.Named("Li").health.hediffSet.GetFirstHediffOfDef(TestHost.Hediff("WudaoBladeAura"));
            var nc = (Hediff_NeuralControl)set.GetFirstHediffOfDef(TestHost.Hediff("WudaoNeuralControl"));
            var ef = (Hediff_ExplosionForce)set.GetFirstHediffOfDef(TestHost.Hediff("WudaoExplosionForce"));
            return string.Join("|", q.realm.defName, q.qiBlood, q.combatExp, q.boneTalent, q.revivalCharges, string.Join(",", q.techLevels),
                string.Join(",", q.techCooldowns), string.Join(",", q.techVisibilityOverrides), string.Join(",", q.unlockedTechniques),
                aura.charges, nc.ticksRemaining, nc.controller.LabelShort, ef.stacks, ef.sourcePawn.LabelShort,
                ApprenticeshipRelation.GetMaster(TestHost.Named("Foe"))?.LabelShort);
        }
        string before = State();
        var path = TestHost.SaveAndLoad();
        Assert.Equal(before, State());

        // Strips the unlocked list from the saved file. After loading and 600 ticks the list is
        // rebuilt from the realm, so HandBlade is back.
        var noList = System.Text.RegularExpressions.Regex.Replace(System.IO.File.ReadAllText(path), "<unlockedTechniques>.*?</unlockedTechniques>", "",
            System.Text.RegularExpressions.RegexOptions.Singleline);
        System.IO.File.WriteAllText(path, noList);
        Game.Load(path);
        TestHost.Tick(600);
        Assert.Contains("HandBlade", TestHost.QiBlood(TestHost.Named("Li")).unlockedTechniques);
    }
}
