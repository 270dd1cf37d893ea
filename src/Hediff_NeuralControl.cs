/*
 * Turns a pawn over to the player for a fixed time. When added, it remembers the pawn's faction,
 * switches it to the player and drafts it. A per-tick countdown removes the hediff, and removal
 * puts the old faction back and undrafts the pawn.
 */
using Verse;
using RimWorld;
using UnityEngine;

namespace Wudao
{
    /// <summary>
    /// 操控 Hediff — 改变pawn阵营和征召给术者，持续时间结束后恢复。
    /// </summary>
    public class Hediff_NeuralControl : HediffWithComps
    {
        /// <summary>
        /// 1800 ticks is 30 seconds; the label shows the remainder in seconds.
        /// </summary>
        public int ticksRemaining = 1800;
        public Pawn controller;
        /// <summary>
        /// Saved by reference so the faction can be restored after a reload.
        /// </summary>
        private Faction originalFaction;

        public override void PostAdd(DamageInfo? dinfo)
        {
            base.PostAdd(dinfo);
            if (pawn != null)
            {
                originalFaction = pawn.Faction;
                if (Faction.OfPlayer != null)
                    pawn.SetFaction(Faction.OfPlayer);
                if (pawn.drafter != null)
                    pawn.drafter.Drafted = true;
            }
        }

        public override void Tick()
        {
            base.Tick();
            if (pawn == null || pawn.Dead) return;

            ticksRemaining--;
            if (ticksRemaining <= 0)
            {
                if (pawn.health != null)
                    pawn.health.RemoveHediff(this);
            }
        }

        public override void PostRemoved()
        {
            base.PostRemoved();
            // Nothing is restored for a dead or destroyed pawn, and the countdown also stops once
            // the pawn is dead.
            if (pawn != null && !pawn.Dead && !pawn.Destroyed)
            {
                if (pawn.Faction != originalFaction)
                    pawn.SetFaction(originalFaction);
                if (pawn.drafter != null)
                    pawn.drafter.Drafted = false;
                if (pawn.Map != null)
                    MoteMaker.ThrowText(pawn.DrawPos, pawn.Map, "操控解除", Color.gray, 1.5f);
            }
        }

        public override string LabelInBrackets => string.Format("{0:F0}s", ticksRemaining / 60f);

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref ticksRemaining, "ticksRemaining", 0);
            Scribe_References.Look(ref controller, "controller");
            Scribe_References.Look(ref originalFaction, "originalFaction");
        }
    }
}
