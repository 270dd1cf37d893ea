/*
 * Owns the inner-energy state of a pawn. GetQiBlood finds the pawn's Hediff_QiBlood through a
 * per-tick cache, and TryGrantQiBlood creates it once Melee reaches 10. ApplyTraining scales a
 * base hourly gain by environment, mood, schedule, settings, trait, passive and bone talent before
 * adding it. ApplyQiDecay removes a share of the realm cap after long idleness. Combat experience
 * is not written directly: ApplyCombatExp only adds to per-pawn totals in a shared batch
 * dictionary, and the hediff's combatExp changes only when FlushCombatExpBatches runs.
 */
using System;
using Verse;
using RimWorld;

namespace Wudao
{
    // 心气血系统核心逻辑
    public static class QiBloodSystem
    {
        // 基础产出
        public const float BaseQiPerHour = 0.5f;
        
        // 衰退
        public const float QiDecayPerDay = 0.01f; // 每天损失1%
        public const int DecayStartDays = 7; // 7天不训练开始衰退

        // 所属 HediffDef（缓存）
        private static HediffDef _qiBloodDef;
        private static HediffDef QiBloodDef => _qiBloodDef ?? (_qiBloodDef = DefDatabase<HediffDef>.GetNamed("WudaoQiBlood"));

        // 获取人物的心气血数据
        public static Hediff_QiBlood GetQiBlood(Pawn pawn)
        {
            if (pawn?.health?.hediffSet == null)
                return null;

            // 临时缓存
            // Hediff_QiBlood 对象生命期内稳定（存档删除前不会变），
            // 但 Harmony hook 高频触发（每次伤害/每次 Stat 计算），
            // 此处 tick 级缓存减少到 1 次 GetFirstHediffOfDef 调用/pawn/tick
            int currentTick = Find.TickManager.TicksGame;
            // The whole dictionary is replaced on the first call of each new tick, so entries
            // never outlive a tick. Null results are cached too; TryGrantQiBlood puts the hediff
            // it adds into the cache, so the pawn reads as a fighter at once.
            if (currentTick != _cacheTick)
            {
                _cacheTick = currentTick;
                _qiBloodCache = new System.Collections.Generic.Dictionary<Pawn, Hediff_QiBlood>();
            }
            if (!_qiBloodCache.TryGetValue(pawn, out var cached))
            {
                cached = pawn.health.hediffSet.GetFirstHediffOfDef(QiBloodDef) as Hediff_QiBlood;
                _qiBloodCache[pawn] = cached;
            }
            return cached;
        }

        // 尝试赋予心气血（需满足条件）
        public static bool TryGrantQiBlood(Pawn pawn)
        {
            if (GetQiBlood(pawn) != null)
                return false; // 已有

            // 需要近战技能达标
            if (pawn.skills?.GetSkill(SkillDefOf.Melee)?.Level < 10)
                return false;

            // 赋予心气血
            // The new hediff starts in the MingJin realm with zero qiBlood. Bone talent and
            // comprehension are each rolled in 0.8..1.5; they later scale training gain and combat
            // experience.
            Hediff_QiBlood qiBlood = (Hediff_QiBlood)HediffMaker.MakeHediff(QiBloodDef, pawn);
            
            // 设置初始状态
            qiBlood.realm = DefDatabase<WudaoRealmDef>.GetNamed("MingJin");
            qiBlood.qiBlood = 0f;
            
            // 随机资质 (0.8 ~ 1.5)
            qiBlood.boneTalent = Rand.Range(0.8f, 1.5f);
            qiBlood.comprehension = Rand.Range(0.8f, 1.5f);
            
            pawn.health.AddHediff(qiBlood);
            _qiBloodCache[pawn] = qiBlood;
            return true;
        }

        // 确保心气血存在（满足条件时赋予）
        public static void EnsureQiBloodExists(Pawn pawn)
        {
            TryGrantQiBlood(pawn);
        }

        // 应用练功产出
        public static void ApplyTraining(Pawn pawn, int ticks)
        {
            Hediff_QiBlood qiBlood = GetQiBlood(pawn);
            if (qiBlood == null)
            {
                // With no hediff yet, the call only attempts the grant and yields no gain.
                EnsureQiBloodExists(pawn);
                return;
            }

            // 计算产出（降低基础值）
            float hours = ticks / 2500f; // 2500 ticks = 1小时
            float gain = BaseQiPerHour * hours;

            // 应用环境系数
            gain *= TrainingSystem.GetEnvironmentMultiplier(pawn);

            // 应用心情系数
            gain *= TrainingSystem.GetMoodMultiplier(pawn);

            // 应用作息系数
            gain *= TrainingSystem.GetScheduleMultiplier(pawn);

            // 训练速度倍率（可在设置中调节）
            if (WudaoMod.Settings != null)
                gain *= WudaoMod.Settings.trainingSpeedMultiplier;

            // 特性训练倍率 — 几乎可以无视境界的特殊体质
            gain *= GetTraitTrainingMultiplier(pawn);

            // 被动「WuFaWuNian」：化劲及以上训练速度 ×(1 + 等级 × 0.12)
            int wuFaWuNianLevel = qiBlood.passiveLevels.TryGetValue("WuFaWuNian", out int storedLevel) ? storedLevel : 0;
            // This reads realm without a null check, so the hediff needs a realm here. Passive
            // level 2 at order 4 multiplies gain by 1.24.
            if (wuFaWuNianLevel > 0 && qiBlood.realm.order >= 4)
            {
                gain *= 1f + wuFaWuNianLevel * 0.12f;
            }

            // 应用根骨资质
            gain *= qiBlood.boneTalent;

            // 临界保护：心气血超过本境界cap时，按超出比例压低产出
            float cap = qiBlood.realm.qiBloodCap;
            // Damping uses the realm's own qiBloodCap, not the effective cap from
            // QiBloodCalculator. For example, cap 100 and qiBlood 150 give excess 50 and damp
            // 1/(1+0.5×4) = 1/3, so gain drops to a third.
            if (qiBlood.qiBlood > cap && cap > 0f)
            {
                float excess = qiBlood.qiBlood - cap;
                float damp = 1f / (1f + excess / cap * 4f);
                gain *= damp;
            }

            // 添加心气血
            qiBlood.AddQiBlood(gain);
            
            // 统计
            qiBlood.trainingTicks += ticks;
        }

        // 应用战斗经验
        // exp 参数被当成基础值，乘以 combatExpMultiplier 设置和个人 comprehension 资质
        // 这能让设置项生效
        public static void ApplyCombatExp(Pawn pawn, float exp)
        {
            Hediff_QiBlood qiBlood = GetQiBlood(pawn);
            if (qiBlood == null) return;

            // For example, base 5 with multiplier 1 and comprehension 1.2 queues 6.
            float finalExp = exp * WudaoMod.Settings.combatExpMultiplier * qiBlood.comprehension;

            // 批处理：累积到批次中，incident 结束后统一 flush
            // 避免单个 incident 中数百个小人的每次伤害各自触发一次 qiBlood.combatExp += delta
            if (_combatExpBatch == null) _combatExpBatch = new System.Collections.Generic.Dictionary<Pawn, float>();
            // Repeated calls for one pawn add up into a single pending entry.
            if (_combatExpBatch.TryGetValue(pawn, out float batched))
                _combatExpBatch[pawn] = batched + finalExp;
            else
                _combatExpBatch[pawn] = finalExp;
        }

        // 批处理结束后刷新累积的 combatExp
        public static void FlushCombatExpBatches()
        {
            if (_combatExpBatch == null || _combatExpBatch.Count == 0) return;
            foreach (var kvp in _combatExpBatch)
            {
                // If a pawn lost its hediff before the flush, its pending amount is dropped when
                // the batch is cleared.
                var qiBlood = GetQiBlood(kvp.Key);
                if (qiBlood != null)
                    qiBlood.combatExp += kvp.Value;
            }
            _combatExpBatch.Clear();
        }

        // tick 级心气血缓存
        private static System.Collections.Generic.Dictionary<Pawn, Hediff_QiBlood> _qiBloodCache;
        private static int _cacheTick = -1;

        // 批处理：incident 期间实时结果收集器
        private static System.Collections.Generic.Dictionary<Pawn, float> _combatExpBatch;

        private static float GetTraitTrainingMultiplier(Pawn pawn)
        {
            // 检查是否存在有修行天赋的性状
            bool hasProdigy = pawn.story?.traits?.HasTrait(TraitDef.Named("WudaoProdigy")) ?? false;
            if (hasProdigy)
                return 6f;
            return 1f;
        }

        // 应用心气血衰退（每天调用一次）
        public static void ApplyQiDecay(Pawn pawn, int daysSinceLastTraining)
        {
            if (daysSinceLastTraining < DecayStartDays)
                return;

            Hediff_QiBlood qiBlood = GetQiBlood(pawn);
            if (qiBlood == null || qiBlood.realm == null)
                return;

            // 计算衰退
            int extraDays = daysSinceLastTraining - DecayStartDays + 1;
            // Decay grows with each idle day. At 7 days it is 1% of the realm cap and at 10 days
            // 4%, so with cap 100 day 10 removes 4, and daily calls add these losses up. qiBlood
            // never goes below 0.
            float decay = qiBlood.realm.qiBloodCap * QiDecayPerDay * extraDays;

            // 应用衰退
            qiBlood.qiBlood = Math.Max(0f, qiBlood.qiBlood - decay);
        }
    }
}
