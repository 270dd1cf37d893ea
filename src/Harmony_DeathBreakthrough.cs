/*
 * Two Harmony postfixes on pawn death feed the cultivation state kept by QiBloodSystem. Combat exp
 * for damage dealt comes from the Thing.TakeDamage postfix in Harmony_DamageModifier. A kill made by
 * a pawn with qi blood while badly wounded may advance its realm, reset its progress, grant
 * techniques and heal its injuries. Every death is also passed to the apprenticeship logic, and the
 * two Kill postfixes run independently of each other.
 */
using HarmonyLib;
using RimWorld;
using Verse;

namespace Wudao
{
    // Patch: Killing enemies grants combat exp and potential breakthrough.
    // Patches Pawn.Kill with optional DamageInfo parameter.
    [HarmonyPatch(typeof(Pawn), "Kill")]
    static class Harmony_DeathBreakthrough
    {
        static void Postfix(Pawn __instance, DamageInfo? dinfo)
        {
            if (__instance == null || !__instance.Dead) return;
            if (!dinfo.HasValue) return;

            var killer = dinfo.Value.Instigator as Pawn;
            if (killer == null || killer == __instance) return;
            if (killer.Dead) return;

            var qb = QiBloodSystem.GetQiBlood(killer);
            if (qb == null || !qb.CanBreakthrough) return;

            // Only breakthrough when the pawn is near death (health at most 20%)
            if (killer.health?.summaryHealth?.SummaryHealthPercent > 0.2f) return;

            // A victim without a kindDef counts as 100 power, so it can never trigger a
            // breakthrough.
            float enemyPower = __instance.kindDef?.combatPower ?? 100f;
            // Only strong enemies can cause breakthrough
            if (enemyPower < 150f) return;

            // Breakthrough chance: base 25% + scaled by enemy power
            float chance = 0.25f;
            // Worked case: 200 power gives 0.45. Restless multiplies before Enthusiast adds, so
            // both traits give 0.775, which is under the 0.8 cap.
            chance += enemyPower * 0.001f;
            if (killer.story?.traits?.HasTrait(TraitDef.Named("WudaoRestless")) == true) chance *= 1.5f;
            if (killer.story?.traits?.HasTrait(TraitDef.Named("WudaoEnthusiast")) == true) chance += 0.10f;
            chance = System.Math.Min(0.8f, chance);
            // The settings multiplier is applied after the cap, so the final chance can exceed
            // 0.8.
            chance *= WudaoMod.Settings.breakthroughChanceMultiplier;

            if (!Rand.Chance(chance)) return;

            // Perform breakthrough
            var nextRealm = qb.GetNextRealm();
            if (nextRealm == null) return;

            // Entering the new realm resets both qi blood and combat exp to zero.
            qb.realm = nextRealm;
            qb.qiBlood = 0f;
            qb.combatExp = 0f;

            // Unlock realm techniques
            foreach (var tech in nextRealm.unlockedTechniques)
            {
                // The check keeps a technique that is already known from being listed twice.
                if (!qb.unlockedTechniques.Contains(tech))
                    qb.unlockedTechniques.Add(tech);
            }

            // Heal all injuries on breakthrough
            foreach (var hediff in killer.health.hediffSet.hediffs)
            {
                if (hediff is Hediff_Injury injury)
                    injury.Heal(injury.Severity);
            }

            Messages.Message(
                "Wudao.DeathBreakthrough".Translate(killer.LabelShort, nextRealm.label),
                killer,
                MessageTypeDefOf.PositiveEvent);
        }
    }

    // Patch: Master dying may end the apprenticeship.
    [HarmonyPatch(typeof(Pawn), "Kill")]
    static class Harmony_Teaching_OnDeath
    {
        /// <summary>
        /// Runs for every killed pawn, master or not, and passes each one to OnMasterDied.
        /// </summary>
        static void Postfix(Pawn __instance)
        {
            if (__instance != null)
                ApprenticeshipRelation.OnMasterDied(__instance);
        }
    }
}
