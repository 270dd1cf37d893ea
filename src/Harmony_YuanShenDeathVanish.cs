/*
 * After Pawn.Kill finishes, makes the corpse of any pawn carrying the spirit-double hediff vanish,
 * so no body is left.
 */
using HarmonyLib;
using Verse;

namespace Wudao
{
    /// <summary>
    /// 本体消滅（原身視角）— 元神分身死亡时尸体安全消散（原版算死亡）。
    /// 判断方式：Hediff存在 + Pawn.Dead → 元神死亡，非本体死亡。
    /// </summary>
    [HarmonyPatch(typeof(Verse.Pawn), "Kill")]
    [HarmonyPriority(200)]
    internal static class Harmony_YuanShenDeathVanish
    {
        private static HediffDef _yuanShenDef;

        public static void Postfix(Pawn __instance)
        {
            // The def is looked up quietly. If it is absent the patch does nothing, and the lookup
            // repeats on later calls.
            if (_yuanShenDef == null)
                _yuanShenDef = DefDatabase<HediffDef>.GetNamed("WudaoYuanShen", false);
            if (_yuanShenDef == null) return;

            if (__instance.health?.hediffSet?.GetFirstHediffOfDef(_yuanShenDef) != null)
            {
                var c = __instance.Corpse;
                if (c != null && !c.Destroyed)
                    c.Destroy(DestroyMode.Vanish);
            }
        }
    }
}
