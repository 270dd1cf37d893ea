/*
 * Registers the mod, loads its settings into a static field and applies the Harmony patches in the
 * assembly. It then draws a settings panel with multiplier sliders, a deviation toggle and
 * per-technique visibility checkboxes. The settings class persists these values and makes sure
 * every listed technique has a visibility entry, defaulting to visible, after loading, resetting
 * or a visibility query.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;
using UnityEngine;

namespace Wudao
{
    public class WudaoMod : Mod
    {
        /// <summary>
        /// This field is set in the constructor before any Harmony patch is applied.
        /// </summary>
        public static WudaoSettings Settings;

        // 技能键名 → 设置界面显示的中文名
        internal static readonly Dictionary<string, string> TechniqueNames = new Dictionary<string, string>
        {
            { "HandBlade", "三阴戮妖刀" }, { "RemoteStrike", "凌空外击" }, { "SplittingFist", "暗劲寸打" },
            { "BuddhaThrow", "释迦掷象" }, { "SoulTransfer", "传功" }, { "ExplosionForce", "爆炸劲" },
            { "DoomsdayWolf", "末日战狼" }, { "QiClone", "气血分形" }, { "QiDrain", "噬身汲气" },
            { "NeuralControl", "精神操控" }, { "QiAbsorb", "化尸汲气" }, { "YuanShen", "元神出窍" },
            { "Charge", "冲锋" }, { "QiSteal", "夺取" }
        };

        public WudaoMod(ModContentPack content) : base(content)
        {
            Settings = GetSettings<WudaoSettings>();
            // Settings made fresh, without a saved file, get their technique entries here too.
            Settings.EnsureDefaults();
            // PatchAll scans the executing assembly for Harmony-annotated classes and registers
            // them under this instance id.
            var harmony = new Harmony("Wudao.Harmony");
            harmony.PatchAll(System.Reflection.Assembly.GetExecutingAssembly());
            Log.Message("[Wudao] All Harmony patches registered.");
        }

        public override void DoSettingsWindowContents(Rect inRect)
        {
            var listing = new Listing_Standard();
            listing.Begin(inRect);

            listing.Label("=== 修炼 ===");
            listing.Label("修炼速度: " + Settings.trainingSpeedMultiplier.ToString("F1"));
            // Each slider clamps its multiplier to the range 0.1–10, and the label above it shows
            // the value to one decimal place.
            Settings.trainingSpeedMultiplier = listing.Slider(Settings.trainingSpeedMultiplier, 0.1f, 10f);
            listing.Label("突破概率: " + Settings.breakthroughChanceMultiplier.ToString("F1"));
            Settings.breakthroughChanceMultiplier = listing.Slider(Settings.breakthroughChanceMultiplier, 0.1f, 10f);

            listing.Gap();
            listing.Label("=== 战斗 ===");
            listing.Label("招式威力: " + Settings.techniqueDamageMultiplier.ToString("F1"));
            Settings.techniqueDamageMultiplier = listing.Slider(Settings.techniqueDamageMultiplier, 0.1f, 10f);
            listing.Label("战斗经验: " + Settings.combatExpMultiplier.ToString("F1"));
            Settings.combatExpMultiplier = listing.Slider(Settings.combatExpMultiplier, 0.1f, 10f);

            listing.Gap();
            listing.Label("=== 走火入魔 ===");
            listing.CheckboxLabeled("启用走火入魔", ref Settings.deviationEnabled);
            // The chance slider is hidden while deviation is off, but its stored value is kept.
            if (Settings.deviationEnabled)
            {
                listing.Label("走火入魔概率: " + Settings.deviationChanceMultiplier.ToString("F1"));
                Settings.deviationChanceMultiplier = listing.Slider(Settings.deviationChanceMultiplier, 0.1f, 10f);
            }

            listing.Gap();
            listing.Label("=== 招式开关 ===");

            // The loop iterates a snapshot because writing back into the dictionary during a
            // direct enumeration would throw. Only keys already present get a checkbox, and keys
            // without a display name show their raw key.
            foreach (var kvp in Settings.techniqueVisibility.ToList())
            {
                bool visible = kvp.Value;
                string displayName = TechniqueNames.TryGetValue(kvp.Key, out var n) ? n : kvp.Key;
                listing.CheckboxLabeled(displayName, ref visible);
                Settings.techniqueVisibility[kvp.Key] = visible;
            }

            listing.Gap();
            if (listing.ButtonText("恢复默认"))
            {
                // Resetting restores every multiplier to 1, re-enables deviation, and rebuilds
                // visibility with every listed technique visible.
                Settings.Reset();
            }

            listing.End();
        }

        public override string SettingsCategory() => "武道";
    }

    public class WudaoSettings : ModSettings
    {
        public float trainingSpeedMultiplier = 1f;
        public float breakthroughChanceMultiplier = 1f;
        public float techniqueDamageMultiplier = 1f;
        public float combatExpMultiplier = 1f;
        public bool deviationEnabled = true;
        public float deviationChanceMultiplier = 1f;
        public Dictionary<string, bool> techniqueVisibility = new Dictionary<string, bool>();

        /// <summary>
        /// This list matches the keys of WudaoMod.TechniqueNames. A name added only there would get
        /// no default visibility entry.
        /// </summary>
        private static readonly string[] AllTechniques = {
            "HandBlade", "RemoteStrike", "SplittingFist", "BuddhaThrow", "SoulTransfer",
            "ExplosionForce", "DoomsdayWolf", "QiClone", "QiDrain", "NeuralControl",
            "QiAbsorb", "YuanShen", "Charge", "QiSteal"
        };

        public void EnsureDefaults()
        {
            foreach (var name in AllTechniques)
            {
                // Only missing keys are added, so existing false entries survive.
                if (!techniqueVisibility.ContainsKey(name))
                    techniqueVisibility[name] = true;
            }
        }

        public bool IsTechniqueVisible(string name)
        {
            EnsureDefaults();
            // A name outside AllTechniques is never defaulted, so it reads as hidden.
            return techniqueVisibility.TryGetValue(name, out var v) && v;
        }

        public void Reset()
        {
            trainingSpeedMultiplier = 1f;
            breakthroughChanceMultiplier = 1f;
            techniqueDamageMultiplier = 1f;
            combatExpMultiplier = 1f;
            deviationEnabled = true;
            deviationChanceMultiplier = 1f;
            techniqueVisibility.Clear();
            EnsureDefaults();
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref trainingSpeedMultiplier, "trainingSpeedMultiplier", 1f);
            Scribe_Values.Look(ref breakthroughChanceMultiplier, "breakthroughChanceMultiplier", 1f);
            Scribe_Values.Look(ref techniqueDamageMultiplier, "techniqueDamageMultiplier", 1f);
            Scribe_Values.Look(ref combatExpMultiplier, "combatExpMultiplier", 1f);
            Scribe_Values.Look(ref deviationEnabled, "deviationEnabled", true);
            Scribe_Values.Look(ref deviationChanceMultiplier, "deviationChanceMultiplier", 1f);
            Scribe_Collections.Look(ref techniqueVisibility, "techniqueVisibility", LookMode.Value, LookMode.Value);
            // This covers a collection that is absent from the saved settings. EnsureDefaults then
            // adds any technique missing from older saves.
            if (techniqueVisibility == null) techniqueVisibility = new Dictionary<string, bool>();
            EnsureDefaults();
        }
    }
}
