/*
 * Sends pawns with a realm to a training hall while their qi blood is below its effective cap and
 * they do not prefer meditation. This is the opposite case to the meditation work giver.
 */
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;

namespace Wudao
{
    public class WorkGiver_Training : WorkGiver_Scanner
    {
        private static ThingDef _trainingHallDef;

        public override ThingRequest PotentialWorkThingRequest =>
            ThingRequest.ForDef(_trainingHallDef ?? (_trainingHallDef = DefDatabase<ThingDef>.GetNamed("WudaoTrainingHall")));
        public override PathEndMode PathEndMode => PathEndMode.InteractionCell;

        public override bool HasJobOnThing(Pawn pawn, Thing t, bool forced = false)
        {
            if (t.IsForbidden(pawn)) return false;
            if (!pawn.CanReserve(t)) return false;
            if (pawn.WorkTagIsDisabled(WorkTags.Violent)) return false;

            var qiBlood = QiBloodSystem.GetQiBlood(pawn);
            if (qiBlood?.realm == null) return false;
            if (forced) return true;
            // Without a forced order, training stops once qi blood reaches the cap or the pawn
            // prefers meditation. Forced orders bypass both checks.
            if (qiBlood.preferMeditation) return false;
            if (qiBlood.qiBlood >= qiBlood.EffectiveQiBloodCap) return false;
            return true;
        }

        public override Job JobOnThing(Pawn pawn, Thing t, bool forced = false)
        {
            return JobMaker.MakeJob(DefDatabase<JobDef>.GetNamed("WudaoTraining"), t);
        }
    }
}
