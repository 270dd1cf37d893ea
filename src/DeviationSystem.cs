/*
 * Rolls whether a fighter suffers qi deviation and, if so, applies one of three outcomes. The
 * chance starts at 0.3 times the settings multiplier. Low mood, a dirty room and low rest each add
 * to it, and the total is capped at 0.9. A second, separate roll picks the outcome.
 */
using Verse;
using RimWorld;
using System;

namespace Wudao
{
    public static class DeviationSystem
    {
        public static void CheckDeviation(Pawn pawn, Hediff_QiBlood h)
        {
            if (!WudaoMod.Settings.deviationEnabled) return;
            // 极武: never deviate
            if (h.realm != null && h.realm.order >= 6) return;

            // Base chance 30%
            float chance = 0.3f;

            // Settings multiplier
            chance *= WudaoMod.Settings.deviationChanceMultiplier;

            // 危: mood below 0.5 → higher chance
            if (pawn.needs?.mood != null)
            {
                float mood = pawn.needs.mood.CurLevel;
                // The mood bands are exclusive, so only the largest bonus applies. With a
                // multiplier of 1, mood 0.3 (+0.25) and rest 0.1 (+0.2), the chance is 0.3 + 0.25
                // + 0.2 = 0.75.
                if (mood < 0.2f) chance += 0.4f;
                else if (mood < 0.35f) chance += 0.25f;
                else if (mood < 0.5f) chance += 0.1f;
            }

            // Dirty room → slight deviation chance
            if (pawn.Map != null)
            {
                Room room = pawn.GetRoom();
                if (room != null && room.GetStat(RoomStatDefOf.Cleanliness) < -2f)
                    chance += 0.15f;
            }

            // Low rest → susceptible
            if (pawn.needs?.rest != null && pawn.needs.rest.CurLevel < 0.2f)
                chance += 0.2f;

            // The settings multiplier scales only the base. With a multiplier of 1 and every
            // penalty present, 0.3 + 0.4 + 0.15 + 0.2 = 1.05 is clamped to 0.9.
            chance = Math.Min(0.9f, chance);
            if (!Rand.Chance(chance)) return;

            Messages.Message("Wudao.DeviationTriggered".Translate(pawn.LabelShort), pawn, MessageTypeDefOf.NegativeEvent);

            // Below 0.4 (40%) the pawn keeps 20% of its qi-blood. From 0.4 to 0.85 (45%) it keeps
            // 10% and may go berserk. The remaining 15% deals 999 WudaoInternal damage.
            float roll = Rand.Value;
            if (roll < 0.4f)
            {
                h.qiBlood *= 0.2f;
                pawn.needs?.mood?.thoughts?.memories?.TryGainMemory(ThoughtDefOf.DebugBad);
            }
            else if (roll < 0.85f)
            {
                h.qiBlood *= 0.1f;
                pawn.mindState.mentalStateHandler.TryStartMentalState(MentalStateDefOf.Berserk, "WudaoDeviation");
            }
            else
            {
                var dmg = new DamageInfo(DefDatabase<DamageDef>.GetNamed("WudaoInternal"), 999f, 1f, -1f, null, null, null, DamageInfo.SourceCategory.ThingOrUnknown, null, true, true);
                pawn.TakeDamage(dmg);
            }
        }
    }
}
