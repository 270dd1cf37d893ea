/*
 * Runs a meditation job. The pawn reserves target A and walks to it. A single toil that never
 * completes on its own then counts down 3000 ticks, grants combat experience through
 * QiBloodSystem.ApplyCombatExp every 600 ticks, and ends the job as succeeded when the count
 * reaches zero.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace Wudao
{
    // 冥想 — 在冥想位置静坐，定时获得战斗经验
    public class JobDriver_Meditate : JobDriver
    {
        public override bool TryMakePreToilReservations(bool errorOnFailed)
        {
            return pawn.Reserve(job.targetA, job, 1, -1, null, true);
        }

        protected override IEnumerable<Toil> MakeNewToils()
        {
            this.FailOnDespawnedOrNull(TargetIndex.A);

            // 去冥想位置
            yield return Toils_Goto.GotoThing(TargetIndex.A, PathEndMode.InteractionCell);

            // 冥想，持续一段时间
            Toil meditate = new Toil();
            // The counter is a local captured by the tick delegate. remaining runs from 2999 down
            // to 0 and is a multiple of 600 at 2400, 1800, 1200, 600 and 0. That gives five
            // grants, the last on the same tick the job ends.
            int totalTicks = 3000;
            int remaining = totalTicks;
            meditate.tickAction = delegate
            {
                remaining--;

                // 每 10 秒给一次"冥想效果"(战斗经验)
                if (remaining % 600 == 0)
                {
                    var qiBlood = QiBloodSystem.GetQiBlood(pawn);
                    if (qiBlood != null)
                    {
                        float roomMult = 1f;
                        // 房间精美度放大在线冥想效果
                        Room room = pawn.GetRoom();
                        if (room != null)
                        {
                            // Only the upper end is capped. Impressiveness 100 gives 1.5, and 200
                            // or more gives 2. Negative impressiveness such as -100 drops the
                            // multiplier to 0.5.
                            float impressiveness = room.GetStat(RoomStatDefOf.Impressiveness);
                            // 精美度越高效果越好，最多翻倍
                            roomMult = 1f + Mathf.Min(impressiveness / 200f, 1f);
                        }

                        // 境界越高，冥想收益越大
                        float realmBonus = 1f + (qiBlood.realm.order - 1) * 0.5f;

                        // 有效心气血上限越高，冥想收益越大
                        float capBonus = 1f + (qiBlood.EffectiveQiBloodCap - 100f) / 100f * 0.1f;

                        QiBloodSystem.ApplyCombatExp(pawn,
                            5f * roomMult * realmBonus * capBonus);
                    }
                }

                if (remaining <= 0)
                {
                    // 冥想完成
                    pawn.jobs.EndCurrentJob(JobCondition.Succeeded);
                }
            };
            // With Never, this toil ends only through the EndCurrentJob call above or a fail
            // condition.
            meditate.defaultCompleteMode = ToilCompleteMode.Never;
            meditate.handlingFacing = true;
            yield return meditate;
        }
    }
}
