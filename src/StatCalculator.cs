/*
 * Turns a Hediff_QiBlood into stat factors, stat offsets and capacity modifiers. Factors and
 * offsets are functions of the progress p from QiBloodCalculator.GetProgress, each multiplied by 1
 * plus RefinedBonus. Capacity offsets depend only on realm order. Optional stats are looked up
 * with GetNamed(..., false) and skipped when absent, and several entries appear only once p passes
 * a threshold. A null hediff or realm yields an empty list.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace Wudao
{
    // 所有 StatOffset / StatFactor / PawnCapacityOffset 的生成入口
    // 依赖 QiBloodCalculator 拿连续进度的数值
    public static class StatCalculator
    {
        public static List<StatModifier> GetStatFactors(Hediff_QiBlood h)
        {
            if (h?.realm == null) return new List<StatModifier>();

            float p = QiBloodCalculator.GetProgress(h);

            // 统一练桩倍率 = 1 + 练桩加成
            float refinedMult = 1f + h.RefinedBonus;

            // 移动/近战/愈合乘 1 + 9·p²，每项乘统一练桩倍率
            float energyP = 1f + 9f * p * p;
            // Quadratic growth keeps early gains small: p 0.5 gives 3.25 and p 1 gives 10, before
            // the refined multiplier.
            var list = new List<StatModifier>
            {
                Stat(StatDefOf.MeleeDamageFactor,    energyP * refinedMult),
                Stat(StatDefOf.MoveSpeed,            energyP * refinedMult),
                Stat(StatDefOf.InjuryHealingFactor,  energyP * refinedMult),
                Stat(StatDefOf.GlobalLearningFactor, (1f + 2.5f * p) * refinedMult),
            };
            // 进度过半后：寿命倍率随进度线性提升（最高 3.5），并且不再易燃
            var StatDef_LifespanFactor = DefDatabase<StatDef>.GetNamed("LifespanFactor", false);
            // Lifespan rises from 1 at p 0.5 to 3.5 at p 1; for example, p 0.75 gives 2.25.
            if (p >= 0.5f && StatDef_LifespanFactor != null)
                list.Add(Stat(StatDef_LifespanFactor, (1f + 2.5f * (p - 0.5f) * 2f) * refinedMult));
            // Flammability is set to 0 and is not scaled by the refined multiplier.
            if (p >= 0.5f)
                list.Add(Stat(StatDefOf.Flammability, 0f));
            return list;
        }

        // 缺失的 StatDef 通过 GetNamed(..., false) 判空后跳过
        public static List<StatModifier> GetStatOffsets(Hediff_QiBlood h)
        {
            if (h?.realm == null) return new List<StatModifier>();
            float p = QiBloodCalculator.GetProgress(h);

            // 统一后乘练桩倍率（refinedMult = 1 + bonus）
            float refinedMult = 1f + h.RefinedBonus;

            // Every offset, including the negative ones, is multiplied by refinedMult, so a
            // refined bonus deepens reductions too. For example, IncomingDamageFactor is -0.01 at
            // p 0 and -0.9 at p 1; with RefinedBonus 0.5 the latter becomes -1.35.
            var list = new List<StatModifier>
            {
                Stat(StatDefOf.IncomingDamageFactor,      (-0.01f - 0.89f * p) * refinedMult),
                Stat(StatDefOf.ArmorRating_Blunt,         (0.01f  + 1.99f * p) * refinedMult),
                Stat(StatDefOf.ArmorRating_Sharp,         (0.01f  + 1.99f * p) * refinedMult),
                Stat(StatDefOf.ArmorRating_Heat,          (0.01f  + 1.99f * p) * refinedMult),
                Stat(StatDefOf.MeleeDodgeChance,          (0f     + 0.35f * p) * refinedMult),
                Stat(StatDefOf.MeleeHitChance,            (0.01f  + 0.39f * p) * refinedMult),
            };
            // 近战穿甲：StatDef 存在时才添加
            var StatDef_MeleeArmorPenetration = DefDatabase<StatDef>.GetNamed("MeleeArmorPenetration", false);
            if (StatDef_MeleeArmorPenetration != null)
                list.Add(Stat(StatDef_MeleeArmorPenetration, (0f + 0.8f * p) * refinedMult));
            list.AddRange(new[] 

            {
                Stat(StatDefOf.PsychicSensitivity,        (0f     + 0.85f * p) * refinedMult),
                Stat(StatDefOf.PainShockThreshold,        (0f     + 0.6f  * p) * refinedMult),
                // 心智崩溃阈值：进度 p=1 时 -60%，乘练桩倍率
                Stat(StatDefOf.MentalBreakThreshold,      (0f     - 0.6f  * p) * refinedMult),
            });
            // The carrying capacity offset reaches 60 at p 1, far above the other offsets.
            list.Add(Stat(StatDefOf.CarryingCapacity, (1f + 59f * p) * refinedMult));
            list.AddRange(new[] {
                Stat(StatDefOf.WorkSpeedGlobal,           (0f     + 0.55f * p) * refinedMult),
                Stat(StatDefOf.ImmunityGainSpeed,         (0f     + 0.8f  * p) * refinedMult),
                Stat(StatDefOf.StaggerDurationFactor,     (0f     - 0.8f  * p) * refinedMult),
            });
            // This looks up the stat named SocialImpact; NegotiationAbility gets its own offset
            // further down.
            var StatDef_SocialImpact = DefDatabase<StatDef>.GetNamed("SocialImpact", false);
            if (StatDef_SocialImpact != null)
                list.Add(Stat(StatDef_SocialImpact, (0f + 0.5f * p) * refinedMult));
            // The comfortable temperature range widens from 2 degrees each way at p 0 to 100
            // degrees each way at p 1.
            list.AddRange(new[] { Stat(StatDefOf.RestFallRateFactor,          (-0.01f - 0.79f * p) * refinedMult),
                Stat(StatDefOf.JoyFallRateFactor,          (-0.01f - 0.79f * p) * refinedMult),
                Stat(StatDefOf.ShootingAccuracyPawn,      (0.01f  + 0.19f * p) * refinedMult),
                Stat(StatDefOf.MedicalSurgerySuccessChance,(0.01f + 0.39f * p) * refinedMult),
                Stat(StatDefOf.MedicalTendQuality,        (0.02f  + 0.38f * p) * refinedMult),
                Stat(StatDefOf.NegotiationAbility,        (0.01f + 0.39f * p) * refinedMult),
                Stat(StatDefOf.ComfyTemperatureMin,       (-2f    - 98f   * p) * refinedMult),
                Stat(StatDefOf.ComfyTemperatureMax,       (2f     + 98f   * p) * refinedMult),
            });
            var StatDef_Insulation_Cold = DefDatabase<StatDef>.GetNamed("Insulation_Cold", false);
            var StatDef_Insulation_Heat = DefDatabase<StatDef>.GetNamed("Insulation_Heat", false);

            // Both insulation defs must exist, or neither is added. intp maps p 0.17..1 onto 0..1,
            // so p 0.5 gives about 0.4 and an offset near 39.8 for each.
            if (p >= 0.17f && StatDef_Insulation_Cold != null && StatDef_Insulation_Heat != null)
            {
                float intp = (p - 0.17f) / 0.83f;
                list.Add(Stat(StatDef_Insulation_Cold, (0f + 100f * intp) * refinedMult));
                list.Add(Stat(StatDef_Insulation_Heat, (0f + 100f * intp) * refinedMult));
            }
            var StatDef_RestRateMultiplier = DefDatabase<StatDef>.GetNamed("RestRateMultiplier", false);
            if (p >= 0.5f && StatDef_RestRateMultiplier != null)
            {
                // hlinp maps p 0.5..1 onto 0..1; p 0.75 gives 0.275 before the refined multiplier.
                float hlinp = (p - 0.5f) * 2f;
                list.Add(Stat(StatDef_RestRateMultiplier, (0f + 0.55f * hlinp) * refinedMult));
            }
            // MeditationFocusGain 可能不存在，缺失时跳过
            var StatDef_MeditationFocusGain = DefDatabase<StatDef>.GetNamed("MeditationFocusGain", false);
            if (p >= 0.5f && StatDef_MeditationFocusGain != null)
            {
                float hlinp = (p - 0.5f) * 2f;
                list.Add(Stat(StatDef_MeditationFocusGain, (0f + 0.55f * hlinp) * refinedMult));
            }
            var StatDef_ToxicResistance = DefDatabase<StatDef>.GetNamed("ToxicResistance", false);
            if (p >= 0.67f && StatDef_ToxicResistance != null)
            {
                // Toxic resistance starts at p 0.67 and reaches 0.6 at p 1.
                float hlinp3 = (p - 0.67f) / 0.33f;
                list.Add(Stat(StatDef_ToxicResistance, (0f + 0.6f * hlinp3) * refinedMult));
            }
            return list;
        }

        // 聚劲及以上：各项身体能力 +1
        public static List<PawnCapacityModifier> GetCapMods(Hediff_QiBlood h)
        {
            var result = new List<PawnCapacityModifier>();
            // Capacities get a flat +1 only from realm order 6 up, regardless of progress. The
            // nine listed are always added; Eating and Metabolism are added only when their defs
            // exist.
            if (h?.realm == null || h.realm.order < 6) return result;

            var stable = new[] {
                RimWorld.PawnCapacityDefOf.Consciousness,
                RimWorld.PawnCapacityDefOf.Moving,
                RimWorld.PawnCapacityDefOf.Manipulation,
                RimWorld.PawnCapacityDefOf.Talking,
                RimWorld.PawnCapacityDefOf.Sight,
                RimWorld.PawnCapacityDefOf.Hearing,
                RimWorld.PawnCapacityDefOf.Breathing,
                RimWorld.PawnCapacityDefOf.BloodFiltration,
                RimWorld.PawnCapacityDefOf.BloodPumping,
            };
            foreach (var cap in stable)
                result.Add(new PawnCapacityModifier { capacity = cap, offset = 1f });
            // Eating 和 Metabolism 存在时同样 +1
            var eating = DefDatabase<PawnCapacityDef>.GetNamed("Eating", false);
            if (eating != null) result.Add(new PawnCapacityModifier { capacity = eating, offset = 1f });
            var metabolism = DefDatabase<PawnCapacityDef>.GetNamed("Metabolism", false);
            if (metabolism != null) result.Add(new PawnCapacityModifier { capacity = metabolism, offset = 1f });
            return result;
        }

        private static StatModifier Stat(StatDef def, float value)
            => new StatModifier { stat = def, value = value };
    }
}
