/*
 * Draws pawns that carry the WudaoYuanShen hediff see-through. A postfix swaps each render node's
 * final material for an invisible variant from InvisibilityMatPool, and a prefix skips their
 * shadow pass. Both look the def up lazily and do nothing while it is absent.
 */
using HarmonyLib;
using RimWorld;
using Verse;
using UnityEngine;
using System.Reflection;

namespace Wudao
{
    // ====== 元神状态渲染：GetFinalizedMaterial PostFix 替换为隐形材质 ======
    [HarmonyPatch(typeof(PawnRenderNodeWorker), "GetFinalizedMaterial")]
    internal static class Harmony_GhostRender_GetFinalizedMaterial
    {
        private static HediffDef ghostDef;

        public static void Postfix(PawnRenderNode node, PawnDrawParms parms, ref Material __result)
        {
            if (ghostDef == null)
            {
                ghostDef = DefDatabase<HediffDef>.GetNamed("WudaoYuanShen", false);
                if (ghostDef == null) return;
            }
            Pawn pawn = parms.pawn;
            if (pawn == null || !pawn.health.hediffSet.HasHediff(ghostDef)) return;
            __result = InvisibilityMatPool.GetInvisibleMat(__result);
        }
    }

    // ====== Prefix: 元神状态隐藏影子（复用 Reflection.FieldInfo，避免每帧反射） ======
    [HarmonyPatch(typeof(PawnRenderer), "RenderShadowOnlyAt")]
    internal static class Harmony_GhostRender_NoShadow
    {
        private static HediffDef ghostDef;
        private static FieldInfo pawnField;

        public static bool Prefix(PawnRenderer __instance)
        {
            if (ghostDef == null)
            {
                ghostDef = DefDatabase<HediffDef>.GetNamed("WudaoYuanShen", false);
                if (ghostDef == null) return true;
            }
            if (pawnField == null)
                pawnField = AccessTools.Field(typeof(PawnRenderer), "pawn");
            // The renderer's pawn field is non-public, so it is read by reflection with the
            // FieldInfo cached. Returning false skips the shadow draw only for spirit-form pawns.
            if (pawnField?.GetValue(__instance) is Pawn pawn && pawn.health.hediffSet.HasHediff(ghostDef))
                return false;
            return true;
        }
    }
}
