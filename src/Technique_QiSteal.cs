/*
 * Drains a chosen nearby pawn's martial progress into the caster. Left click and Execute steal
 * everything, and the right-click menu also offers bone talent only or comprehension only. Each
 * path goes through ExecuteSteal, which opens targeting and then defers the effect through the
 * delayed-action component. The share taken grows with technique level, and realm order decides
 * which victims can be affected. A victim whose two talents both bottom out, or who is drained at
 * a full share, loses the whole system and becomes ordinary.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;

namespace Wudao
{
    // 精怪技：气血窃取（口袋妖怪吸取）
    // 夺取目标武道修为值（10%递增，低境界生物夺取10轮=100%，武道尽失）
    public class Technique_QiSteal : TechniqueBase
    {
        public override string LabelKey => "Wudao.QiStealLabel";
        public override string DescKey => "Wudao.QiStealDesc";
        public override string IconPath => "UI/Commands/QiDrain";
        public override string FallbackIconPath => "UI/Commands/AttackMelee";

        public Technique_QiSteal(Pawn pawn, Hediff_QiBlood qiBlood) : base(pawn, qiBlood) { }

        public override bool CanExecute()
        {
            // Realm order must be at least 1, so a caster with no realm or on the lowest rung
            // cannot use it. The same check also empties the right-click menu.
            return !IsOnCooldown && !pawn.Dead && !pawn.Downed && pawn.Drafted && realm != null && realm.order >= 1;
        }

        public override float GetDamage() => 0f;
        public override float GetRange() => 3f;
        /// <summary>
        /// Zero ticks, so the SetCooldown call at the end of each steal never blocks the next use.
        /// </summary>
        public override int GetCooldownTicks() => 0;

        public override Command_Action CreateGizmo()
        {
            var cmd = new Command_ActionWithRightClick();
            cmd.defaultLabel = Translator.Translate(LabelKey);
            cmd.defaultDesc = BuildDescription();
            cmd.icon = ContentFinder<Texture2D>.Get(IconPath, false) ?? ContentFinder<Texture2D>.Get(FallbackIconPath);
            cmd.action = () => ExecuteSteal("all");
            ApplyDisableReasons(cmd);
            cmd.rightClickOptions = () =>
            {
                // When the technique is unavailable, the menu offers nothing rather than options
                // that ExecuteSteal would each reject.
                if (!CanExecute()) return new List<FloatMenuOption>();
                var options = new List<FloatMenuOption>();
                options.Add(new FloatMenuOption("全部夺取", () => ExecuteSteal("all")));
                options.Add(new FloatMenuOption("夺取根骨", () => ExecuteSteal("bone")));
                options.Add(new FloatMenuOption("夺取悟性", () => ExecuteSteal("comp")));
                return options;
            };
            return cmd;
        }

        public override void Execute()
        {
            ExecuteSteal("all");
        }

        private void ExecuteSteal(string mode)
        {
            if (!CanExecute()) return;
            CancelBusyStance();

            float range = GetRange();
            TargetingParameters parameters = new TargetingParameters
            {
                canTargetPawns = true,
                canTargetSelf = false,
                canTargetBuildings = false,
                canTargetLocations = false,
                validator = (TargetInfo t) =>
                {
                    Pawn target = t.Thing as Pawn;
                    if (target == null || target == pawn || target.Dead) return false;
                    // Pawns without the hediff cannot be picked. Realm rules are checked only
                    // later, so a higher-realm pawn can still be clicked, but then nothing happens
                    // and no cooldown is set.
                    var q = QiBloodSystem.GetQiBlood(target);
                    if (q == null) return false;
                    return  pawn.Position.DistanceTo(target.Position) <= range;
                }
            };

            Find.Targeter.BeginTargeting(parameters, delegate(LocalTargetInfo target)
            {
                GameComponent_DelayedActions.ExecuteWhenUnpaused(delegate
                {
                    Pawn victim = target.Thing as Pawn;
                    // The target is checked again after the delay, because its state may have
                    // changed since the click.
                    if (victim == null || victim == pawn || victim.Dead || !CanExecute()) return;
                    var victimHediff = QiBloodSystem.GetQiBlood(victim);
                    if (victimHediff?.realm == null) return;

                    int techLevel = GetTechLevel();
                    // The share is 10% plus 10% per technique level, clamped to 0..1. Level 0
                    // takes 10%, level 2 takes 30%, and level 9 already reaches 100%.
                    float fraction = 0.1f + techLevel * 0.1f;
                    fraction = Mathf.Clamp01(fraction);

                    // A higher-realm victim is immune, a realm 6+ victim must be downed first, and
                    // an equal-realm victim needs technique level 1 or more. Each rejection
                    // returns before the cooldown is set.
                    if (victimHediff.realm.order > realm.order) return;
                    if (victimHediff.realm.order >= 6 && !victim.Downed) return;
                    if (victimHediff.realm.order == realm.order && techLevel <= 0) return;

                    if (techLevel >= 10)
                    {
                        fraction = 1.0f; // 100%，低境界生物10轮后武道尽失
                    }

                    if (mode == "all" || mode == "bone")
                    {
                        // At 30%, a bone talent of 5 drops to 3.5 and the caster gains 1.5. The
                        // caster is capped at 10 and the victim floored at 0.1. The gain is
                        // computed before the floor, so it can exceed what the victim actually
                        // lost.
                        float changeAmount = victimHediff.boneTalent * fraction;
                        victimHediff.boneTalent -= changeAmount;
                        if (victimHediff.boneTalent < 0.1f) victimHediff.boneTalent = 0.1f;
                        qiBlood.boneTalent += changeAmount;
                        qiBlood.boneTalent = Mathf.Min(qiBlood.boneTalent, 10f);
                    }
                    if (mode == "all" || mode == "comp")
                    {
                        float changeAmount = victimHediff.comprehension * fraction;
                        victimHediff.comprehension -= changeAmount;
                        if (victimHediff.comprehension < 0.1f) victimHediff.comprehension = 0.1f;
                        qiBlood.comprehension += changeAmount;
                        qiBlood.comprehension = Mathf.Min(qiBlood.comprehension, 10f);
                    }

                    if (mode == "all")
                    {
                        // For each victim entry, the caster gains ceil(level × fraction), creating
                        // missing entries at 0; the victim's entries stay as they were. A level 3
                        // entry at 30% gives 1, and any nonzero level gives at least 1.
                        foreach (var kvp in victimHediff.techLevels)
                        {
                            if (!qiBlood.techLevels.ContainsKey(kvp.Key)) qiBlood.techLevels[kvp.Key] = 0;
                            int stolenLevels = Mathf.CeilToInt(kvp.Value * fraction);
                            qiBlood.techLevels[kvp.Key] += stolenLevels;
                        }
                    }

                    // 检查是否武道尽失（根骨和悟性都归0）
                    if (victimHediff.boneTalent <= 0.11f && victimHediff.comprehension <= 0.11f)
                    {
                        // Both talents are floored at 0.1, so the 0.11 test means both have hit
                        // the floor. The hediff is reset to defaults before it is removed.
                        victimHediff.realm = null;
                        victimHediff.qiBlood = 0f;
                        victimHediff.combatExp = 0f;
                        victimHediff.boneTalent = 1f;
                        victimHediff.comprehension = 1f;
                        victimHediff.techLevels.Clear();
                        victimHediff.passiveLevels.Clear();
                        victimHediff.unlockedTechniques.Clear();
                        victimHediff.refinedApertures = 0;
                        victimHediff.revivalCharges = 0;

                        // 移除武道Hediff
                        victim.health.RemoveHediff(victimHediff);

                        // 同时移除武道系统统一属性加成
                        var statsDef = DefDatabase<HediffDef>.GetNamed("WudaoQiBloodStats", false);
                        // The def is looked up without throwing, so if the def is missing this
                        // removal is skipped.
                        if (statsDef != null)
                        {
                            var stats = victim.health.hediffSet.GetFirstHediffOfDef(statsDef);
                            if (stats != null)
                                victim.health.RemoveHediff(stats);
                        }

                        // 显示武道尽失效果
                        MoteMaker.ThrowText(victim.DrawPos, pawn.Map, "武道尽失!", Color.red, 2f);

                        Messages.Message(victim.LabelShort + " 的武道修为被 " + pawn.LabelShort +
                            " 彻底夺取，变回普通人！",
                            new LookTargets(victim), MessageTypeDefOf.NegativeEvent);
                    }
                    else if (fraction >= 1.0f)
                    {
                        // This branch is reached at a full share when one talent was not drained,
                        // as in bone-only or comprehension-only mode. At 100% in "all" mode both
                        // talents reach the floor and the branch above handles it.
                        victimHediff.realm = null;
                        victimHediff.qiBlood = 0f;
                        victimHediff.combatExp = 0f;
                        victimHediff.boneTalent = 1f;
                        victimHediff.comprehension = 1f;
                        victimHediff.techLevels.Clear();
                        victimHediff.passiveLevels.Clear();
                        victimHediff.unlockedTechniques.Clear();
                        victimHediff.refinedApertures = 0;
                        victimHediff.revivalCharges = 0;

                        // 移除武道Hediff
                        victim.health.RemoveHediff(victimHediff);

                        // 移除统一属性加成
                        var statsDef = DefDatabase<HediffDef>.GetNamed("WudaoQiBloodStats", false);
                        if (statsDef != null)
                        {
                            var stats = victim.health.hediffSet.GetFirstHediffOfDef(statsDef);
                            if (stats != null) victim.health.RemoveHediff(stats);
                        }

                        MoteMaker.ThrowText(victim.DrawPos, pawn.Map, "武道尽失!", Color.red, 2f);
                        Messages.Message(victim.LabelShort + " 的武道修为被 " + pawn.LabelShort +
                            " 彻底夺取，变回普通人！",
                            new LookTargets(victim), MessageTypeDefOf.NegativeEvent);
                    }

                    // The share is shown as a whole percent, e.g. 0.3 shows "30%".
                    FleckMaker.ThrowDustPuff(victim.DrawPos, pawn.Map, 3f);
                    MoteMaker.ThrowText(pawn.DrawPos, pawn.Map,
                        "夺取 " + (fraction * 100).ToString("F0") + "%", Color.cyan, 2f);

                    SetCooldown(GetCooldownTicks());
                });
            }, (LocalTargetInfo t) => DrawRangeCircle(t), null, pawn);
        }
    }
}
