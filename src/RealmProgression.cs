/*
 * Moves a pawn between realms. TryBreakthrough rolls a clamped success chance built from combat
 * experience, qiBlood relative to the next realm's cap, the settings multiplier, the prodigy trait
 * and room impressiveness. On success DoBreakthrough advances the realm. On failure
 * HandleFailedBreakthrough cuts qiBlood, may drop the pawn one realm, and then calls
 * DeviationSystem.CheckDeviation. Realms are looked up by order through a dictionary built once
 * from the def database.
 */
using System;
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace Wudao
{
    // 境界晋升系统
    public static class RealmProgression
    {
        // 存储所有可用境界（按阶次索引，首次访问时构建）
        private static Dictionary<int, WudaoRealmDef> _realmByOrder;

        public static Dictionary<int, WudaoRealmDef> RealmByOrder
        {
            get
            {
                if (_realmByOrder == null)
                {
                    // The dictionary is built on first access and never rebuilt. If two defs share
                    // an order, the one enumerated last wins. An order with no def makes
                    // GetRealmByOrder return null.
                    _realmByOrder = new Dictionary<int, WudaoRealmDef>();
                    foreach (var realm in DefDatabase<WudaoRealmDef>.AllDefs)
                        _realmByOrder[realm.order] = realm;
                }
                return _realmByOrder;
            }
        }

        public static WudaoRealmDef GetRealmByOrder(int order)
        {
            RealmByOrder.TryGetValue(order, out WudaoRealmDef realm);
            return realm;
        }

        // 尝试突破境界（加入概率和失败机制）
        public static bool TryBreakthrough(Pawn pawn)
        {
            Hediff_QiBlood qiBlood = QiBloodSystem.GetQiBlood(pawn);
            if (qiBlood == null || !qiBlood.CanBreakthrough)
                return false;

            WudaoRealmDef nextRealm = qiBlood.GetNextRealm();
            if (nextRealm == null)
                return false;

            float chance = GetBreakthroughChance(pawn);

            if (Rand.Chance(chance))
            {
                // 突破成功
                return DoBreakthrough(pawn, qiBlood, nextRealm);
            }
            else
            {
                // 突破失败
                HandleFailedBreakthrough(pawn, qiBlood);
                return false;
            }
        }

        // 执行突破
        private static bool DoBreakthrough(Pawn pawn, Hediff_QiBlood h, WudaoRealmDef nextRealm)
        {
            // The cost is five times the current realm's cap, so it must be taken before realm is
            // replaced. qiBlood is left unchanged.
            h.combatExp -= h.realm.qiBloodCap * 5f;
            h.realm = nextRealm;

            foreach (string tech in nextRealm.unlockedTechniques)
            {
                if (!h.unlockedTechniques.Contains(tech))
                    h.unlockedTechniques.Add(tech);
            }

            // 突破成功
            Messages.Message(
                "Wudao.BreakthroughSuccess".Translate(pawn.LabelShort, nextRealm.label),
                pawn, MessageTypeDefOf.PositiveEvent);

            return true;
        }

        // 突破失败——失败惩罚 + 走火入魔概率
        private static void HandleFailedBreakthrough(Pawn pawn, Hediff_QiBlood h)
        {
            // 失败惩罚：心气血只保留30%
            h.qiBlood *= 0.3f;

            // 走火入魔概率
            // 境界越高走火入魔概率越高，从30%起步
            float deviationChance = 0.3f + (h.realm.order - 1) * 0.1f;
            // For example, order 3 gives 0.5 before the multiplier. Order 1 never regresses
            // because of the order check below.
            deviationChance *= WudaoMod.Settings.deviationChanceMultiplier;

            // 按该概率且境界高于一阶时，修为倒退一个境界
            if (Rand.Chance(deviationChance) && h.realm.order > 1)
            {
                // 突破失败——回退到上一境界
                var prevRealm = GetRealmByOrder(h.realm.order - 1);
                if (prevRealm != null)
                {
                    h.realm = prevRealm;
                    // Regression overwrites the 30% cut with half of the lower realm's cap. If no
                    // realm exists for the lower order, control falls through to the ordinary
                    // failure message and deviation check.
                    h.qiBlood = prevRealm.qiBloodCap * 0.5f;
                    Messages.Message(
                        $"{pawn.LabelShort} 突破失败，修为倒退至 {prevRealm.label}！",
                        pawn, MessageTypeDefOf.NegativeEvent);

                    // 检查走火入魔
                    DeviationSystem.CheckDeviation(pawn, h);
                    return;
                }
            }

            // 普通突破失败
            Messages.Message(
                "Wudao.BreakthroughFail".Translate(pawn.LabelShort),
                pawn, MessageTypeDefOf.NegativeEvent);

            // 普通失败同样检查走火入魔
            DeviationSystem.CheckDeviation(pawn, h);
        }

        // 获取突破概率（供 UI 展示）
        public static float GetBreakthroughChance(Pawn pawn)
        {
            var h = QiBloodSystem.GetQiBlood(pawn);
            if (h == null || !h.CanBreakthrough)
                return 0f;

            // TryBreakthrough rolls this same value, so the chance shown is the chance rolled.
            // 计算突破概率
            // 基础概率 40%，根据战斗经验和心气血储备增加
            float chance = 0.4f;
            chance += h.combatExp * 0.02f;
            chance += h.qiBlood / h.GetNextRealm().qiBloodCap * 0.15f;
            // The settings multiplier scales only the base, experience and reserve terms; the
            // prodigy and room bonuses are added after it. For example, combatExp 10 and qiBlood
            // 50 against a next cap of 100 give 0.4 + 0.2 + 0.075 = 0.675. The prodigy trait makes
            // that 0.875, a room above 60 makes 0.975, and the clamp brings it to 0.95.
            chance *= WudaoMod.Settings.breakthroughChanceMultiplier;

            // 带有修行天赋的人 +20% 成功率
            if (pawn.story?.traits?.HasTrait(TraitDef.Named("WudaoProdigy")) ?? false)
                chance += 0.2f;

            // 如果在寺庙突破，额外加成
            if (pawn.Map != null)
            {
                Room room = pawn.GetRoom();
                if (room != null && room.GetStat(RoomStatDefOf.Impressiveness) > 60f)
                    chance += 0.1f;
            }

            return Math.Max(0.05f, Math.Min(0.95f, chance));
        }
    }
}
