/*
 * Hides a hediff whose stage carries the cultivator's realm-based stat factors, offsets and
 * capacity changes, built from StatCalculator and cached between reads.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace Wudao
{
    public class Hediff_HiddenStats : HediffWithComps
    {
        public override bool Visible => false;

        private HediffStage _cachedStage;
        private float _cachedSeverity;

        public override HediffStage CurStage
        {
            get
            {
                int curLevel = Mathf.FloorToInt(Severity);
                // The stage is rebuilt only when the floored Severity changes: 2.3 to 2.9 reuses
                // it, while 3.0 rebuilds. Realm changes therefore show only when that happens.
                if (_cachedStage == null || curLevel != Mathf.FloorToInt(_cachedSeverity))
                {
                    _cachedSeverity = Severity;
                    var h = QiBloodSystem.GetQiBlood(pawn);
                    if (h?.realm != null)
                    {
                        // Realm order 6 and above nullifies every thought.
                        _cachedStage = new HediffStage
                        {
                            statFactors = StatCalculator.GetStatFactors(h),
                            statOffsets = StatCalculator.GetStatOffsets(h),
                            capMods = StatCalculator.GetCapMods(h),
                            pctAllThoughtNullification = h.realm.order >= 6 ? 1f : 0f
                        };
                    }
                    else
                    {
                        _cachedStage = new HediffStage();
                    }
                }
                return _cachedStage;
            }
        }
    }
}
