/*
 * Turns hits on a pawn into growing severity of a pressure hediff and adds no wounds. Targets that
 * are not pawns, a missing WudaoPressure def and amounts below 0.01 all get an empty result.
 */
using RimWorld;
using Verse;

namespace Wudao
{
    public class DamageWorker_Pressure : DamageWorker_AddInjury
    {
        private static HediffDef _pressureDef;

        public override DamageResult Apply(DamageInfo dinfo, Thing thing)
        {
            Pawn pawn = thing as Pawn;
            if (pawn == null) return new DamageResult();

            if (_pressureDef == null)
                _pressureDef = DefDatabase<HediffDef>.GetNamed("WudaoPressure", false);
            if (_pressureDef == null) return new DamageResult();

            float amount = dinfo.Amount;
            if (amount < 0.01f) return new DamageResult();

            // Accumulate damage as pressure hediff
            Hediff existing = pawn.health.hediffSet.GetFirstHediffOfDef(_pressureDef);
            if (existing != null)
            {
                // Hits stack: an existing 50 plus a hit of 30 becomes 80, and the total is capped
                // at 10,000,000.
                existing.Severity = UnityEngine.Mathf.Min(existing.Severity + amount, 10000000f);
            }
            else
            {
                Hediff h = HediffMaker.MakeHediff(_pressureDef, pawn);
                h.Severity = amount;
                pawn.health.AddHediff(h, null, null, null);
            }

            // The same empty DamageResult is returned on every path, so callers see no injuries
            // reported.
            return new DamageResult();
        }
    }
}
