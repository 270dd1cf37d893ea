/*
 * Harmony postfix on BodyPartDef.GetMaxHealth that multiplies a part's maximum health by a
 * realm-based factor for pawns with a realm. Other pawns, and calls without a pawn, keep the
 * unchanged value.
 */
using HarmonyLib;
using Verse;
using RimWorld;

namespace Wudao
{
    [HarmonyPatch(typeof(BodyPartDef), nameof(BodyPartDef.GetMaxHealth))]
    public static class Harmony_BodyPartHP
    {
        public static void Postfix(BodyPartDef __instance, Pawn pawn, ref float __result)
        {
            if (pawn == null) return;
            Hediff_QiBlood h = QiBloodSystem.GetQiBlood(pawn);
            if (h?.realm != null)
                __result *= QiBloodCalculator.GetBodyPartHPMult(h);
        }
    }
}
