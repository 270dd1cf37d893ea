/*
 * Runs a training job at target A. After walking to the interaction cell, one toil that never
 * completes on its own fires every 30 ticks on a per-pawn hashed schedule. Each time it teaches
 * Melee, adds inner energy via QiBloodSystem.ApplyTraining, and at realm order 3 or above teaches
 * one random other skill. Every 300 hashed ticks ShouldStopTraining is checked, and the job ends
 * as a forced interrupt when it returns true.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;
using Verse.AI;

namespace Wudao
{
    // 练功 — 在练功场地练功，每30tick获得心气血和技能经验
    public class JobDriver_Training : JobDriver
    {
        private const int CheckInterval = 300; // 每300tick检查是否应该停止（性能优化）
        private const int TrainInterval = 30; // 每30tick执行训练（降频运行）

        public override bool TryMakePreToilReservations(bool errorOnFailed)
        {
            return pawn.Reserve(job.targetA, job, 1, -1, null, true);
        }

        protected override IEnumerable<Toil> MakeNewToils()
        {
            this.FailOnDespawnedOrNull(TargetIndex.A);

            // 去练功位置
            yield return Toils_Goto.GotoThing(TargetIndex.A, PathEndMode.InteractionCell);

            // 练功 — 每次调用 ApplyTraining
            Toil train = new Toil();
            // TrainInterval is passed as the elapsed tick count, so the gain matches the real time
            // since the last call. If the pawn has no QiBlood yet, ApplyTraining only tries to
            // grant it.
            train.tickAction = delegate
            {
                // 降频执行：每30tick获得心气血（而不是每tick）
                if (pawn.IsHashIntervalTick(TrainInterval))
                {
                    // 自动获得近战经验
                    pawn.skills.Learn(SkillDefOf.Melee, 1.2f);
                    
                    // 应用训练效果
                    QiBloodSystem.ApplyTraining(pawn, TrainInterval);

                    // 高境界人物：剩余经验同时提升其他技能
                    // 避免单技能过度集中，模拟「悟道后触类旁通」
                    Hediff_QiBlood qb = QiBloodSystem.GetQiBlood(pawn);
                    if (qb?.realm != null && qb.realm.order >= 3)
                    {
                        var otherSkills = pawn.skills.skills.FindAll(
                            s => s.def != SkillDefOf.Melee && !s.PermanentlyDisabled);
                        if (otherSkills.Count > 0)
                            pawn.skills.Learn(otherSkills.RandomElement().def, 0.3f);
                    }
                }

                // 每 CheckInterval tick检查一次是否应该停止
                if (pawn.IsHashIntervalTick(CheckInterval))
                {
                    // A pawn without QiBlood or a realm is stopped here. So a pawn that fails the
                    // grant in ApplyTraining trains for at most about one check interval.
                    if (ShouldStopTraining())
                    {
                        // 练功中断
                        pawn.jobs.EndCurrentJob(JobCondition.InterruptForced);
                    }
                }
            };
            train.defaultCompleteMode = ToilCompleteMode.Never;
            train.handlingFacing = true;
            yield return train;
        }

        private bool ShouldStopTraining()
        {
            // 检查是否饿了/渴了/累了
            var qiBlood = QiBloodSystem.GetQiBlood(pawn);
            if (qiBlood == null || qiBlood.realm == null)
                return true;

            // When a need is null, these lifted comparisons are false, so a missing need never
            // stops training. Hunger stops it only at Starving, rest from Tired onward, and mood
            // only below 0.25.
            if (pawn.needs?.food?.CurCategory >= HungerCategory.Starving)
                return true;
            if (pawn.needs?.rest?.CurCategory >= RestCategory.Tired)
                return true;
            if (pawn.needs?.mood?.CurLevel < 0.25f)
                return true;

            return false;
        }
    }
}
