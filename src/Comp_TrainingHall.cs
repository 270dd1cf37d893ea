/*
 * Offers a training order at the hall building. The order is enabled only for pawns that are
 * alive, not downed, able to reserve the building, capable of violence and holding qi-blood. Any
 * other pawn sees the same option disabled through a null action. Choosing the enabled option
 * starts the WudaoTraining job aimed at the building.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;
using Verse.AI;

namespace Wudao
{
    public class CompProperties_TrainingHall : CompProperties
    {
        public CompProperties_TrainingHall()
        {
            compClass = typeof(Comp_TrainingHall);
        }
    }

    public class Comp_TrainingHall : ThingComp
    {
        public override IEnumerable<FloatMenuOption> CompFloatMenuOptions(Pawn selPawn)
        {
            if (selPawn == null) yield break;
            bool canTrain = !selPawn.Dead && !selPawn.Downed
                         && selPawn.CanReserve(parent)
                         && !selPawn.WorkTagIsDisabled(WorkTags.Violent)
                         && QiBloodSystem.GetQiBlood(selPawn) != null;
            if (canTrain)
            {
                yield return new FloatMenuOption("练武",
                    () => StartTrainingJob(selPawn));
            }
            else
            {
                // This one label appears for every failed condition, including a reservation held
                // by another pawn.
                yield return new FloatMenuOption("练武（非武者或无格斗技能）", null);
            }
        }

        private void StartTrainingJob(Pawn pawn)
        {
            // The def is looked up on every order with the default error-on-missing lookup, and
            // nothing caches it.
            Job job = JobMaker.MakeJob(DefDatabase<JobDef>.GetNamed("WudaoTraining"), parent);
            pawn.jobs.TryTakeOrderedJob(job, JobTag.Misc);
        }
    }
}
