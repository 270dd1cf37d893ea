/*
 * Runs after vanilla computes a stat for a pawn that has a realm. It computes the stat a second
 * time through GetValueUnfinalized and returns the larger of the two results. Non-pawn requests
 * and pawns without a realm keep the vanilla value.
 */
using System.Reflection;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;

namespace Wudao
{
    /// <summary>
    /// Bypass vanilla stat clamps for pawns with qi realms.
    /// Postfix on StatWorker.GetValue — if the modded value is higher than vanilla,
    /// bypass clamp via GetValueUnfinalized. MeleeDodgeChance is excluded.
    /// </summary>
    [HarmonyPatch(typeof(StatWorker), "GetValue", new[] { typeof(StatRequest), typeof(bool) })]
    internal static class Harmony_StatUncap
    {
        // StatWorker's private stat field, looked up once and reused to tell which stat is being
        // computed.
        private static FieldInfo _statField;

        public static void Postfix(StatWorker __instance, StatRequest req, ref float __result)
        {
            if (!req.HasThing) return;
            if (!(req.Thing is Pawn pawn)) return;

            var h = QiBloodSystem.GetQiBlood(pawn);
            if (h?.realm == null) return;

            // MeleeDodgeChance is excluded
            if (_statField == null)
                _statField = AccessTools.Field(typeof(StatWorker), "stat");
            if ((StatDef)_statField.GetValue(__instance) == StatDefOf.MeleeDodgeChance)
                return;

            float modded = __instance.GetValueUnfinalized(req, true);
            // Example: a finished value clamped to 1.0 with an unfinalized 1.4 returns 1.4, while
            // an unfinalized 0.8 leaves 1.0.
            if (modded > __result)
                __result = modded;
        }
    }
}
