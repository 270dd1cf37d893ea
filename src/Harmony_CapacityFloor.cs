/*
 * Harmony postfix on capacity calculation that raises capacity levels for pawns with a realm, in a
 * fixed order. First, Moving is lifted to 1 when the moving floor exceeds 1. Next, the immovable
 * floor raises each capacity in the target set. Last, the refined multiplier scales every
 * capacity. The target set is shared static state, built once.
 */
using HarmonyLib;
using Verse;
using RimWorld;

namespace Wudao
{
    [HarmonyPatch(typeof(PawnCapacityUtility), nameof(PawnCapacityUtility.CalculateCapacityLevel))]
    public static class Harmony_CapacityFloor
    {
        private static System.Collections.Generic.HashSet<PawnCapacityDef> immovableTargets;
        private static System.Collections.Generic.HashSet<PawnCapacityDef> ImmovableTargets
        {
            get
            {
                // The set is built on first access, and Eating and Metabolism join only when defs
                // with those names exist.
                if (immovableTargets == null)
                {
                    immovableTargets = new System.Collections.Generic.HashSet<PawnCapacityDef>
                    {
                        PawnCapacityDefOf.Consciousness, PawnCapacityDefOf.Moving,
                        PawnCapacityDefOf.Manipulation, PawnCapacityDefOf.Talking,
                        PawnCapacityDefOf.Sight, PawnCapacityDefOf.Hearing,
                        PawnCapacityDefOf.Breathing, PawnCapacityDefOf.BloodFiltration,
                        PawnCapacityDefOf.BloodPumping,
                    };
                    var eating = DefDatabase<PawnCapacityDef>.GetNamed("Eating", false);
                    if (eating != null) immovableTargets.Add(eating);
                    var metabolism = DefDatabase<PawnCapacityDef>.GetNamed("Metabolism", false);
                    if (metabolism != null) immovableTargets.Add(metabolism);
                }
                return immovableTargets;
            }
        }

        /// <summary>
        /// Priority 0 is Harmony's lowest, so this postfix runs after higher-priority postfixes and
        /// sees their result.
        /// </summary>
        [HarmonyPriority(0)]
        public static void Postfix(HediffSet diffSet, PawnCapacityDef capacity, ref float __result)
        {
            if (diffSet?.pawn == null) return;
            Hediff_QiBlood h = QiBloodSystem.GetQiBlood(diffSet.pawn);
            if (h?.realm == null) return;
            float movingFloor = QiBloodCalculator.GetMovingFloor(h);
            // A moving floor above 1 only brings Moving up to 1, not to the floor itself. A floor
            // of 1.5 with a result of 0.4 gives 1.0.
            if (capacity == PawnCapacityDefOf.Moving && movingFloor > 1f && __result < 1f)
                __result = 1f;
            float immovableFloor = QiBloodCalculator.GetImmovableFloor(h);
            if (immovableFloor > 0f && ImmovableTargets.Contains(capacity))
            {
                float target = immovableFloor;
                // For Moving the floor is scaled first: an immovable floor of 0.8 times a
                // multiplier of 1.25 means Moving is at least 1.0.
                if (capacity == PawnCapacityDefOf.Moving)
                    target *= QiBloodCalculator.GetJianShenMovingMult(h);
                if (__result < target) __result = target;
            }
            // The multiplier applies after the floors and to every capacity, so a floored 0.8
            // times 1.5 gives 1.2.
            __result *= QiBloodCalculator.GetRefinedMult(h);
        }
    }
}
