/*
 * Provides training-rate multipliers from a pawn's room and surroundings, its mood and its
 * physical state. It also defines the work giver that sends pawns who have a realm to meditation
 * rooms. This work giver and the training work giver split pawns by whether their qi blood has
 * reached its effective cap.
 */
using RimWorld;
using Verse;
using Verse.AI;

namespace Wudao
{
    public static class TrainingSystem
    {
        public static float GetEnvironmentMultiplier(Pawn pawn)
        {
            if (pawn?.Map == null) return 1f;

            Room room = pawn.GetRoom();
            if (room == null) return 1f;

            // The factors multiply together. For example, a room with cleanliness above 0.5, space
            // 25 and a temperature of 5 degrees gives 1.2 × 0.7 × 0.7 ≈ 0.59.
            float mult = 1f;

            var cleanliness = room.GetStat(RoomStatDefOf.Cleanliness);
            if (cleanliness < -1f) mult *= 0.5f;
            else if (cleanliness > 0.5f) mult *= 1.2f;

            var space = room.GetStat(RoomStatDefOf.Space);
            if (space < 30f) mult *= 0.7f;

            var beauty = room.GetStat(RoomStatDefOf.Beauty);
            if (beauty > 3f) mult *= 1.15f;

            var temp = pawn.AmbientTemperature;
            // A temperature below 0 or above 40 degrees cuts the rate by 70%, while the 0–10 and
            // 30–40 bands cut it by 30%.
            if (temp < 0f || temp > 40f) mult *= 0.3f;
            else if (temp < 10f || temp > 30f) mult *= 0.7f;

            bool hasNoise = false;
            var things = pawn.Map.listerThings.ThingsInGroup(ThingRequestGroup.PowerTrader);
            foreach (var thing in things)
            {
                if (thing.Position.DistanceTo(pawn.Position) < 10f)
                {
                    var comp = thing.TryGetComp<CompPowerTrader>();
                    if (comp?.PowerOn == true)
                    {
                        hasNoise = true;
                        // One powered machine within 10 cells is enough to trigger the penalty,
                        // which is a flat 0.85 however many machines there are.
                        break;
                    }
                }
            }
            if (hasNoise) mult *= 0.85f;

            return mult;
        }

        public static float GetMoodMultiplier(Pawn pawn)
        {
            if (pawn.needs?.mood == null) return 1f;

            float mood = pawn.needs.mood.CurLevel;
            if (mood < 0.20f) return 0.25f;
            if (mood < 0.35f) return 0.5f;
            if (mood < 0.5f) return 0.75f;
            // This is checked before the 0.8 band so that very high mood gets the larger bonus.
            // Mood from 0.5 to 0.8 inclusive stays neutral.
            if (mood > 0.95f) return 1.4f;
            if (mood > 0.8f) return 1.2f;
            return 1f;
        }

        public static float GetScheduleMultiplier(Pawn pawn)
        {
            float mult = 1f;

            if (pawn.needs?.rest != null && pawn.needs.rest.CurLevel < 0.3f)
                mult *= 0.5f;

            if (pawn.needs?.food != null && pawn.needs.food.CurLevel < 0.3f)
                mult *= 0.5f;

            if (pawn.health?.hediffSet?.HasHediff(HediffDefOf.AlcoholHigh) == true)
                mult *= 0.3f;

            if (pawn.health?.hediffSet?.HasHediff(HediffDefOf.Hangover) == true)
                mult *= 0.3f;

            // The penalties stack: a tired and hungry pawn trains at 0.25, and adding a hangover
            // drops that to 0.075.
            return mult;
        }
    }

    public class WorkGiver_Meditate : WorkGiver_Scanner
    {
        private static ThingDef _meditationRoomDef;

        public override ThingRequest PotentialWorkThingRequest =>
            ThingRequest.ForDef(_meditationRoomDef ?? (_meditationRoomDef = DefDatabase<ThingDef>.GetNamed("WudaoMeditationRoom")));
        public override PathEndMode PathEndMode => PathEndMode.InteractionCell;

        public override bool HasJobOnThing(Pawn pawn, Thing t, bool forced = false)
        {
            if (t.IsForbidden(pawn)) return false;
            if (!pawn.CanReserve(t)) return false;
            if (pawn.WorkTagIsDisabled(WorkTags.Violent)) return false;

            var qiBlood = QiBloodSystem.GetQiBlood(pawn);
            if (qiBlood?.realm == null) return false;
            // Forced orders skip the preference and cap checks, but they still need a realm, an
            // unforbidden and reservable room, and a pawn able to do violence.
            if (forced) return true;
            if (qiBlood.preferMeditation) return true;
            // Without a forced order, meditation is chosen when the pawn prefers it or once its qi
            // blood reaches the cap.
            if (qiBlood.qiBlood < qiBlood.EffectiveQiBloodCap) return false;
            return true;
        }

        public override Job JobOnThing(Pawn pawn, Thing t, bool forced = false)
        {
            return JobMaker.MakeJob(DefDatabase<JobDef>.GetNamed("WudaoMeditate"), t);
        }
    }
}
