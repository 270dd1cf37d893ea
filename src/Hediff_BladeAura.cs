/*
 * Holds a daily pool of blade charges scaled by realm rank. After each tick, Severity equals the
 * current charge count.
 */
using System;
using RimWorld;
using Verse;

namespace Wudao
{
    public class Hediff_BladeAura : HediffWithComps
    {
        /// <summary>
        /// -1 means not yet filled; the first tick or RefreshMaxCharges replaces it with
        /// maxCharges.
        /// </summary>
        public int charges = -1;
        public int maxCharges = 0;

        public static int GetMaxCharges(int realmOrder)
        {
            if (realmOrder < 3) return 0;
            if (realmOrder >= 6) return 360;
            // Grows by a factor of 36 over three ranks: rank 3 gives 10, rank 4 gives 33, rank 5
            // gives 109, and rank 6 and above is capped at 360.
            return (int)(10.0 * Math.Pow(36.0, (realmOrder - 3) / 3f));
        }

        public override void Tick()
        {
            base.Tick();
            if (pawn == null || pawn.Dead) return;

            if (charges < 0) charges = maxCharges;
            // Refills once per 60000 ticks, one in-game day, on a tick staggered per pawn.
            if (pawn.IsHashIntervalTick(60000)) charges = maxCharges;
            Severity = charges;
        }

        public void RefreshMaxCharges(int realmOrder)
        {
            maxCharges = GetMaxCharges(realmOrder);
            if (charges < 0 || charges > maxCharges) charges = maxCharges;
        }

        /// <summary>
        /// Severity follows the charge count, so an empty pool must not remove the hediff before
        /// its daily refill; SyncBladeAura removes it when the pawn no longer qualifies.
        /// </summary>
        public override bool ShouldRemove => false;

        public bool CanUse() => charges > 0;

        public void Consume()
        {
            if (charges > 0) { charges--; Severity = charges; }
        }

        public override string LabelInBrackets => string.Format("{0}/{1}", charges, maxCharges);

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref charges, "charges", 0);
            Scribe_Values.Look(ref maxCharges, "maxCharges", 0);
        }
    }
}
