/*
 * Harmony prefix on Thing.Destroy that refuses to destroy a corpse whose pawn has realm order 5 or
 * higher, unless that pawn is a spirit double (WudaoYuanShen). Returning false skips the original
 * Destroy, and the corpse's rotting is switched off as well. Every other thing, including corpses
 * of lower realms and of spirit doubles, is destroyed as usual.
 */
using HarmonyLib;
using Verse;
using RimWorld;

namespace Wudao
{
    [HarmonyPatch(typeof(Thing), nameof(Thing.Destroy))]
    internal static class Harmony_CorpseIndestructible
    {
        private static bool Prefix(Thing __instance)
        {
            if (!(__instance is Corpse c)) return true;
            Pawn inner = c.InnerPawn;
            if (inner == null) return true;

            Hediff_QiBlood qi = QiBloodSystem.GetQiBlood(inner);
            // A spirit double copies its caster's realm, but its corpse goes, so a killed double
            // leaves no body.
            if (qi?.realm != null && qi.realm.order >= 5
                && !inner.health.hediffSet.HasHediff(DefDatabase<HediffDef>.GetNamed("WudaoYuanShen", false)))
            {
                CompRottable rot = c.GetComp<CompRottable>();
                // Nothing in this patch enables rotting again.
                if (rot != null) rot.disabled = true;
                return false;
            }
            return true;
        }
    }
}
