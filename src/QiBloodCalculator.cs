/*
 * Derives the realm-driven numbers from a Hediff_QiBlood. GetProgress divides qiBlood by
 * GetEffectiveCap into a 0..1 value, and severity builds on that progress. HP, food, rest and
 * floor values depend on realm order, passive levels and RefinedBonus. Each method returns a
 * neutral 0 or 1 when the hediff or its realm is null.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace Wudao
{
    // 境界效果 + 资质乘数的统一计算入口
    public static class QiBloodCalculator
    {
        // 有效上限固定为 1000，聚劲及以上每个炼体穴位 +100
        public static float GetEffectiveCap(Hediff_QiBlood h)
        {
            if (h?.realm == null) return 0f;
            float baseCap = 1000f;
            // For example, at order 6 with 3 refined apertures the cap is 1300, so 650 qiBlood is
            // progress 0.5.
            if (h.realm.order >= 6)
                baseCap += h.refinedApertures * 100f; // 炼体桩：每穴 +100
            return baseCap;
        }

        public static float GetProgress(Hediff_QiBlood h)
        {
            float cap = GetEffectiveCap(h);
            return cap > 0f ? Mathf.Clamp01(h.qiBlood / cap) : 0f;
        }

        // 严重度 = 100 + 进度 × 599，再乘练桩加成，限制在 100 ~ 699
        public static float GetSeverity(Hediff_QiBlood h)
        {
            if (h?.realm == null) return 0f;
            float progress = GetProgress(h);
            float severity = 100f + progress * 599f;
            // For example, progress 0.5 gives 399.5, and RefinedBonus 0.2 raises it to 479.4. The
            // clamp keeps large bonuses from passing 699.
            severity *= 1f + h.RefinedBonus;
            return Mathf.Clamp(severity, 100f, 699f);
        }

        // 全身 HP 倍率 = 1 + (境界阶次-1) × 1.8 × (1 + 练桩加成)
        public static float GetBodyPartHPMult(Hediff_QiBlood h)
        {
            if (h?.realm == null) return 1f;
            return (1f + (h.realm.order - 1) * 1.8f) * (1f + h.RefinedBonus);
        }

        // 食物上限倍率 = 1 + 阶次 × 1.8
        public static float GetFoodMaxMult(Hediff_QiBlood h)
        {
            if (h?.realm == null) return 1f;
            return 1f + h.realm.order * 1.8f;
        }

        // 休息上限倍率 = 1 + 阶次 × 0.8
        public static float GetRestMaxMult(Hediff_QiBlood h)
        {
            if (h?.realm == null) return 1f;
            return 1f + h.realm.order * 0.8f;
        }

        // 移动下限：目前恒为 1
        public static float GetMovingFloor(Hediff_QiBlood h)
        {
            if (h?.realm == null || h.realm.order < 2) return 1f;
            return 1f;
        }

        public static float GetImmovableFloor(Hediff_QiBlood h)
        {
            if (h?.realm == null || h.realm.order < 4) return 0f;
            int passiveLvl = h.passiveLevels.TryGetValue("Immovable", out int lvl) ? lvl : 0;
            if (passiveLvl <= 0) return 0f;
            // For example, Immovable level 3 gives 2.3. Below order 4, or with no level, the floor
            // is 0.
            return 2f + passiveLvl * 0.1f;
        }

        public static float GetJianShenMovingMult(Hediff_QiBlood h)
        {
            return (h?.realm == null || h.realm.order < 6) ? 1f : 4f;
        }

        // 练体桩倍率 = 1 + 练桩加成
        public static float GetRefinedMult(Hediff_QiBlood h)
        {
            // This checks apertures, not RefinedBonus, so with zero apertures the result is 1
            // whatever the bonus.
            if (h == null || h.refinedApertures <= 0) return 1f;
            return 1f + h.RefinedBonus;
        }
    }
}
