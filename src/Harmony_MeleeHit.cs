/*
 * Harmony patches that adjust melee, injuries, needs and death for pawns with a cultivation realm,
 * plus guards against null data and exceptions in base game code. Realm pawns cut their targets'
 * dodge and have same-part injuries folded together; at order 6 and above they neither die from
 * the lethal-damage check nor enter mental states. Food and rest caps scale with realm, spirit
 * form freezes needs, and neural-controlled pawns produce no death thoughts. Several patches read
 * the patched object's pawn field by reflection, caching the FieldInfo on first use. The rest
 * replace null-prone getters or swallow exceptions from projectile impacts and melee casts.
 */
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;
using UnityEngine;
using System.Collections.Generic;

namespace Wudao
{
    /// <summary>
    /// 命中率溢出转化：攻击者近战命中率超过 1 的部分（最多 0.5）用于削减目标的闪避概率。
    /// 境界1起生效。
    /// </summary>
    [HarmonyPatch(typeof(Verb_MeleeAttack), "GetDodgeChance")]
    internal static class Harmony_HitChanceOverflow
    {

        /// <summary>
        /// A hit chance of 1.3 turns a 0.4 dodge into 0.1. Anything from 1.5 upward removes the
        /// full 0.5.
        /// </summary>
        public static void Postfix(Verb_MeleeAttack __instance, ref float __result, LocalTargetInfo target)
        {
            // 获取攻击者
            Pawn caster = __instance.CasterPawn;
            if (caster == null) return;

            Hediff_QiBlood casterQB = QiBloodSystem.GetQiBlood(caster);
            if (casterQB?.realm == null || casterQB.realm.order < 1) return; // 境界1基础开启

            // 获取攻击者的近战命中率
            float hitChance = caster.GetStatValue(StatDefOf.MeleeHitChance);
            if (hitChance > 1.0f)
            {
                // 仅转化溢出部分
                float overflow = Mathf.Min(hitChance - 1.0f, 0.5f);
                // 转化到闪避：直接削减 Verb_MeleeAttack 计算的闪避概率
                __result = Mathf.Clamp(__result - overflow, 0f, 1f);
            }
        }
    }

    // ====== 合并同部位同类伤口 ======
    [HarmonyPatch(typeof(DamageWorker_AddInjury), "FinalizeAndAddInjury",
        new System.Type[] { typeof(Pawn), typeof(Hediff_Injury), typeof(DamageInfo), typeof(DamageWorker.DamageResult) })]
    internal static class Harmony_InjuryMerge
    {
        // Runs after each injury is added to a pawn with a realm. An older injury of the same def
        // on the same part that is at least as severe absorbs the new one, and the scan stops. A
        // smaller one is absorbed into the new injury, and the scan goes on. With older cuts of 3
        // and 8 met in that order and a new cut of 5, the new one grows to 8, then the 8 absorbs
        // it, leaving a single cut of 16.
        public static void Postfix(Pawn pawn, Hediff_Injury injury, ref float __result)
        {
            if (pawn?.health?.hediffSet == null || injury?.Part == null) return;
            Hediff_QiBlood qb = QiBloodSystem.GetQiBlood(pawn);
            if (qb?.realm == null) return;

            List<Hediff> toRemove = new List<Hediff>();
            List<Hediff> allHediffs = pawn.health.hediffSet.hediffs;
            for (int i = 0; i < allHediffs.Count; i++)
            {
                Hediff h = allHediffs[i];
                if (h == injury) continue;
                if (!(h is Hediff_Injury other)) continue;

                if (other.Part == injury.Part && h.def == injury.def)
                {
                    if (other.Severity >= injury.Severity)
                    {
                        other.Severity += injury.Severity;
                        toRemove.Add(injury);
                        break;
                    }
                    else
                    {
                        injury.Severity += other.Severity;
                        toRemove.Add(other);
                    }
                }
            }

            // Removal waits until after the scan because RemoveHediff changes the list being
            // indexed.
            foreach (var h in toRemove)
                pawn.health.RemoveHediff(h);
        }
    }

    // ====== 境界6：免疫致死伤害 ======
    [HarmonyPatch(typeof(Pawn_HealthTracker), "ShouldBeDeadFromLethalDamageThreshold")]
    internal static class Harmony_LethalDamageImmunity
    {
        private static System.Reflection.FieldInfo _pawnField;
        public static void Postfix(Pawn_HealthTracker __instance, ref bool __result)
        {
            // Only ever turns a lethal result into a non-lethal one, and only for realm order 6
            // and above.
            if (!__result) return; // 本来就不致死，不用管
            // The tracker's pawn field is non-public, so it is read by reflection, with the
            // FieldInfo cached after the first call.
            if (_pawnField == null)
                _pawnField = AccessTools.Field(typeof(Pawn_HealthTracker), "pawn");
            Pawn pawn = _pawnField?.GetValue(__instance) as Pawn;
            if (pawn == null) return;
            Hediff_QiBlood qb = QiBloodSystem.GetQiBlood(pawn);
            if (qb?.realm != null && qb.realm.order >= 6)
                __result = false; // 境界6免疫致死伤
        }
    }

    // ====== 境界6：免疫精神崩溃 ======
    [HarmonyPatch(typeof(MentalStateHandler), "TryStartMentalState")]
    internal static class Harmony_MentalBreakImmunity
    {
        private static System.Reflection.FieldInfo _pawnField;
        private static Pawn GetPawn(MentalStateHandler handler)
        {
            if (_pawnField == null)
                _pawnField = AccessTools.Field(typeof(MentalStateHandler), "pawn");
            return (Pawn)_pawnField.GetValue(handler);
        }

        public static bool Prefix(MentalStateHandler __instance)
        {
            Pawn pawn = GetPawn(__instance);
            if (pawn == null) return true;
            Hediff_QiBlood qb = QiBloodSystem.GetQiBlood(pawn);
            // Returning false skips TryStartMentalState, so no mental state of any kind starts for
            // realm order 6 and above.
            if (qb?.realm != null && qb.realm.order >= 6)
                return false; // 不允许进入任何精神状态
            return true;
        }
    }

    // ====== 断肢标签：部位为空时的保护 ======
    [HarmonyPatch(typeof(Hediff_MissingPart), "get_LabelBase")]
    internal static class Harmony_MissingPartLabelFix
    {
        private static bool Prefix(Hediff_MissingPart __instance, ref string __result)
        {
            try
            {
                // A null part or part def gets a fixed label instead of running the original
                // getter. A null reference thrown during the check falls back to the same label.
                if (__instance.Part == null || __instance.Part.def == null)
                {
                    __result = "未知部位";
                    return false;
                }
                return true;
            }
            catch (System.NullReferenceException)
            {
                __result = "未知部位";
                return false;
            }
        }
    }

    // ====== 境界提升饱食度上限 ======
    [HarmonyPatch(typeof(Need_Food), "get_MaxLevel")]
    public static class Harmony_FoodMaxLevel
    {
        private static System.Reflection.FieldInfo _pawnField;
        public static void Postfix(Need __instance, ref float __result)
        {
            if (_pawnField == null)
                _pawnField = typeof(Need).GetField("pawn",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            Pawn pawn = (Pawn)_pawnField?.GetValue(__instance);
            if (pawn == null) return;
            Hediff_QiBlood qb = QiBloodSystem.GetQiBlood(pawn);
            if (qb?.realm == null) return;
            // Scales whatever cap the game computed by the realm's food multiplier.
            __result *= QiBloodCalculator.GetFoodMaxMult(qb);
        }
    }

    // ====== 境界提升休息上限 ======
    [HarmonyPatch(typeof(Need), "get_MaxLevel")]
    public static class Harmony_RestMaxLevel
    {
        private static System.Reflection.FieldInfo _pawnField;
        public static void Postfix(Need __instance, ref float __result)
        {
            // This patch sits on the base getter, so food is excluded here and left to its own
            // patch; of the rest, only the Rest need is scaled.
            if (__instance is Need_Food) return; // Food already patched separately
            if (_pawnField == null)
                _pawnField = typeof(Need).GetField("pawn",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            Pawn pawn = (Pawn)_pawnField?.GetValue(__instance);
            if (pawn == null) return;
            Hediff_QiBlood qb = QiBloodSystem.GetQiBlood(pawn);
            if (qb?.realm == null) return;
            if (__instance.def == NeedDefOf.Rest)
                __result *= QiBloodCalculator.GetRestMaxMult(qb);
        }
    }

    // ====== 元神状态冻结所有需求 ======
    [HarmonyPatch(typeof(Need), "get_IsFrozen")]
    public static class Harmony_YuanShenNeedFreeze
    {
        private static HediffDef yuanShenDef;
        private static System.Reflection.FieldInfo _pawnField;

        public static void Postfix(Need __instance, ref bool __result)
        {
            // Only ever turns an unfrozen need frozen, never the reverse, and only while the pawn
            // carries the spirit-form hediff.
            if (__result) return; // 本来就已冻结，跳过
            if (yuanShenDef == null)
                yuanShenDef = DefDatabase<HediffDef>.GetNamed("WudaoYuanShen", false);
            if (yuanShenDef == null) return;
            if (_pawnField == null)
                _pawnField = typeof(Need).GetField("pawn",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            Pawn pawn = (Pawn)_pawnField?.GetValue(__instance);
            if (pawn?.health?.hediffSet?.HasHediff(yuanShenDef) == true)
                __result = true;
        }
    }

    // ====== 被神经控制者死亡/倒地不产生心情 ======
    [HarmonyPatch(typeof(PawnDiedOrDownedThoughtsUtility), "TryGiveThoughts",
        new System.Type[] { typeof(Pawn), typeof(DamageInfo?), typeof(PawnDiedOrDownedThoughtsKind) })]
    internal static class Harmony_NeuralControlDeathThoughts
    {
        private static HediffDef _neuralControlDef;
        private static HediffDef NeuralControlDef => _neuralControlDef
            ?? (_neuralControlDef = DefDatabase<HediffDef>.GetNamed("WudaoNeuralControl", false));

        public static bool Prefix(Pawn victim)
        {
            // Returning false skips the whole thought pass, so no died-or-downed thoughts are
            // given for that victim.
            if (victim?.health?.hediffSet?.GetFirstHediffOfDef(NeuralControlDef) != null)
                return false; // Skip all thoughts
            return true;
        }
    }

    // ====== Hediff_Injury.PainOffset 空值保护 ======
    [HarmonyPatch(typeof(Hediff_Injury), "get_PainOffset")]
    public static class Harmony_PainOffsetSafety
    {
        /// <summary>
        /// An injury with a current stage reports that stage's pain and the original is skipped;
        /// one with no stage keeps the original severity-based pain.
        /// </summary>
        public static bool Prefix(Hediff_Injury __instance, ref float __result)
        {
            __result = 0f;
            if (__instance?.CurStage == null) return true;
            __result = __instance.CurStage.painOffset;
            return false;
        }
    }

    [HarmonyPatch(typeof(Projectile), "ImpactSomething")]
    internal static class Harmony_ProjectileNullGuard
    {
        private static void Prefix(Projectile __instance) { }

        /// <summary>
        /// The finalizer runs whether or not the impact threw. After an exception, the projectile
        /// is vanished if not yet destroyed. Returning null drops the exception so the caller
        /// carries on.
        /// </summary>
        private static System.Exception Finalizer(Projectile __instance, System.Exception __exception)
        {
            if (__exception != null && !__instance.Destroyed)
            {
                // 出错时直接销毁投射物
                try
                {
                    __instance.Destroy(DestroyMode.Vanish);
                }
                catch
                {
                    // 忽略销毁过程中可能的异常
                }
            }
            return null; // Suppress
        }
    }
    [HarmonyPatch(typeof(Verb_MeleeAttack), "TryCastShot")]
    internal static class Harmony_MeleeCastGuard
    {
        private static void Prefix(Verb_MeleeAttack __instance) { }
        /// <summary>
        /// Any exception thrown by TryCastShot is dropped without being logged.
        /// </summary>
        private static System.Exception Finalizer(System.Exception __exception) => null;
    }

    /// <summary>
    /// Holds per-corpse revival state as plain public fields: the corpse, a tick countdown,
    /// remaining charges and the realm def's name. It is saved with the game.
    /// </summary>
    internal class PendingResurrection : IExposable
    {
        public Corpse corpse;
        public int ticksRemaining;
        public int revivalCharges;
        public string realmDefName;

        public void ExposeData()
        {
            Scribe_References.Look(ref corpse, "corpse");
            Scribe_Values.Look(ref ticksRemaining, "ticksRemaining", 0);
            Scribe_Values.Look(ref revivalCharges, "revivalCharges", 0);
            Scribe_Values.Look(ref realmDefName, "realmDefName");
        }
    }
}
