/*
 * Adds a follow-up internal hit and a stagger to an attack, but only when the attacker's realm
 * order is at least two and DarkJinStrike is unlocked.
 */
using RimWorld;
using Verse;

namespace Wudao
{
    // Dark Jin — hidden internal damage
    //
    // Cultivators of the second realm or above who have unlocked DarkJinStrike
    // deal extra internal damage and stagger their target.

    public static class Technique_DarkJin
    {
        public static bool IsActive(Pawn pawn)
        {
            var qb = QiBloodSystem.GetQiBlood(pawn);
            if (qb?.realm == null) return false;
            return qb.realm.order >= 2 && qb.unlockedTechniques.Contains("DarkJinStrike");
        }

        public static void ApplyDarkJinDamage(Pawn attacker, Pawn victim, float originalDamage)
        {
            // A null victim, as when the thing that was hit is not a pawn, ends the call.
            if (!IsActive(attacker) || victim == null) return;

            var qb = QiBloodSystem.GetQiBlood(attacker);
            if (qb?.realm == null) return;

            // Dark Jin deals internal damage
            float jinDamage = originalDamage * 0.5f * qb.realm.damageMultiplier;
            // The internal hit is half the original damage scaled by realm, so 100 damage at a 1.5
            // multiplier deals 75.
            var damageInfo = new DamageInfo(
                DefDatabase<DamageDef>.GetNamed("WudaoInternal"),
                jinDamage, 1f, -1f, attacker);
            victim.TakeDamage(damageInfo);

            // Dark Jin staggers the target
            victim.stances?.stagger?.StaggerFor(60, 0.17f);
        }
    }
}
