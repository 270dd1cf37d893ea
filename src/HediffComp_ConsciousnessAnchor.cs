/*
 * Every 600 ticks, staggered per pawn by IsHashIntervalTick, runs three steps in a fixed order: it
 * strips sedating and psychic shock or coma hediffs, heals brain injuries, then ends a mental
 * state. The steps share no state, and each pass reads the pawn's hediffs fresh.
 */
using System.Collections.Generic;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;

namespace Wudao
{
    /// <summary>
    /// 意识锚定 — 免疫负面意识影响。
    /// </summary>
    public class HediffCompProperties_ConsciousnessAnchor : HediffCompProperties
    {
        public HediffCompProperties_ConsciousnessAnchor() { compClass = typeof(HediffComp_ConsciousnessAnchor); }
    }

    public class HediffComp_ConsciousnessAnchor : HediffComp
    {
        public override void CompPostTick(ref float severityAdjustment)
        {
            base.CompPostTick(ref severityAdjustment);

            if (!base.Pawn.IsHashIntervalTick(600)) return;

            // 移除意识抑制hediff: 麻醉、心灵冲击、心灵昏迷
            RemoveConsciousnessSuppressors();

            // 加速脑损伤恢复（永久损伤也能恢复）
            HealBrainInjuries();

            // 取消非自愿心智状态
            CancelUnwantedMentalStates();
        }

        private void RemoveConsciousnessSuppressors()
        {
            // Matches are gathered first and removed after the loop, because removing from hediffs
            // while enumerating it would break the enumeration.
            List<Hediff> toRemove = new List<Hediff>();
            foreach (var h in base.Pawn.health.hediffSet.hediffs)
            {
                // This test is case-sensitive on the raw defName, while the psychic test below
                // lowercases the name first.
                if (h.def.defName.Contains("nesthet") || h.def.defName.Contains("Anest"))
                    toRemove.Add(h);
                var hdName = h.def.defName.ToLower();
                if (hdName.Contains("psychic") && (hdName.Contains("shock") || hdName.Contains("coma")))
                    toRemove.Add(h);
            }
            foreach (var h in toRemove)
                base.Pawn.health.RemoveHediff(h);
        }

        private void CancelUnwantedMentalStates()
        {
            // Reset clears whatever mental state is active, not only harmful ones.
            if (base.Pawn.InMentalState)
                base.Pawn.mindState.mentalStateHandler?.Reset();
        }

        private void HealBrainInjuries()
        {
            var brain = base.Pawn.health.hediffSet.GetBrain();
            if (brain == null) return;

            foreach (var hediff in base.Pawn.health.hediffSet.hediffs)
            {
                if (hediff.Part == brain && hediff is Hediff_Injury injury)
                {
                    // At one pass per 600 ticks, which is 100 passes a day, a healable brain wound
                    // loses up to 15 severity a day and a permanent one 3.
                    if (injury.CanHealNaturally())
                        injury.Heal(0.15f);
                    else if (injury.IsPermanent())
                        injury.Heal(0.03f); // 缓慢恢复永久损伤
                }
            }
        }
    }
}
