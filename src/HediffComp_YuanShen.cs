/*
 * Limits a spirit double's life to a countdown and removes it without leaving a body. The
 * countdown drops by one each tick. The pawn is destroyed when the countdown reaches zero, when it
 * is killed, or when the drafted recall button is used, with floating text if it is on a map.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace Wudao
{
    /// <summary>
    /// 本體消滅（元神分身視角）— 元神分身持续60秒，超时或被击杀则消散。
    /// </summary>
    public class HediffCompProperties_YuanShen : HediffCompProperties
    {
        public HediffCompProperties_YuanShen() { compClass = typeof(HediffComp_YuanShen); }
    }

    public class HediffComp_YuanShen : HediffComp
    {
        /// <summary>
        /// 3600 ticks at 60 per second is 60 seconds. The value is saved, so a loaded game resumes
        /// the remaining time.
        /// </summary>
        public int ticksRemaining = 3600; // 60s

        public override void CompPostTick(ref float severityAdjustment)
        {
            ticksRemaining--;
            // Checking Destroyed stops a second Destroy call once the pawn is already gone.
            if (ticksRemaining <= 0 && !Pawn.Destroyed)
            {
                // Spirit dissipates after 60s
                if (Pawn.Map != null)
                    MoteMaker.ThrowText(Pawn.DrawPos, Pawn.Map, "归体", UnityEngine.Color.cyan, 1.5f);
                Pawn.Destroy();
            }
        }

        public override void Notify_PawnKilled()
        {
            if (!Pawn.Destroyed)
            {
                Pawn.Destroy();
            }
        }

        public override IEnumerable<Gizmo> CompGetGizmos()
        {
            if (Pawn.Drafted)
            {
                // The label shows seconds left, so 3600 ticks reads as 60s.
                yield return new Command_Action
                {
                    defaultLabel = string.Format("元神归体 ({0:F0}s)", ticksRemaining / 60f),
                    defaultDesc = "元神提前消散回归本体。",
                    icon = ContentFinder<UnityEngine.Texture2D>.Get("UI/Commands/AttackMelee"),
                    action = delegate
                    {
                        if (Pawn.Map != null)
                            MoteMaker.ThrowText(Pawn.DrawPos, Pawn.Map, "归体", UnityEngine.Color.cyan, 1.5f);
                        Pawn.Destroy();
                    }
                };
            }
        }

        public override void CompExposeData()
        {
            Scribe_Values.Look(ref ticksRemaining, "ticksRemaining", 3600);
        }
    }
}
