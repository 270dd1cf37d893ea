/*
 * While a pawn's current job is the training job, recognised only by its defName, every 600 ticks
 * (staggered per pawn) feeds 250 to QiBloodSystem.ApplyTraining; any other job gives nothing.
 */
using Verse;
using Verse.AI;

namespace Wudao
{
    public class HediffCompProperties_Training : HediffCompProperties
    {
        public HediffCompProperties_Training() => compClass = typeof(HediffComp_Training);
    }

    public class HediffComp_Training : HediffComp
    {
        public override void CompPostTick(ref float severityAdjustment)
        {
            base.CompPostTick(ref severityAdjustment);
            if (!Pawn.IsHashIntervalTick(600)) return;
            // Check if pawn is performing training job
            if (Pawn.CurJob?.def?.defName == "WudaoTraining")
            {
                QiBloodSystem.ApplyTraining(Pawn, 250);
            }
        }
    }
}
