/*
 * Marks one pawn within 10 cells with the WudaoDoomsdayWolf hediff, spending one of the caster's
 * revival charges per use. Targeting starts at once, while the effect is applied on the next
 * unpaused tick after the caster and target are checked again. A pawn already carrying the mark
 * has its progress set to 100 and its source switched to the caster instead of getting a second
 * hediff; the one-day cooldown is set in either case.
 */
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace Wudao
{
    /// <summary>
    /// 末日战狼绝招：对目标施加末日战狼印记，已有印记则进度拉满
    /// 消耗1点血窍
    /// </summary>
    public class Technique_DoomsdayWolf : TechniqueBase
    {
        public override string LabelKey => "Wudao.DoomsdayWolfLabel";
        public override string DescKey => "Wudao.DoomsdayWolfDesc";
        public override string IconPath => "UI/Commands/DoomsdayWolf";
        public override string FallbackIconPath => "UI/Commands/AttackMelee";

        public Technique_DoomsdayWolf(Pawn pawn, Hediff_QiBlood qiBlood) : base(pawn, qiBlood) { }

        public override bool CanExecute()
        {
            // Requires realm order 6 or above and at least one revival charge besides being alive,
            // not downed and drafted.
            return !IsOnCooldown
                && !pawn.Dead && !pawn.Downed && pawn.Drafted
                && realm != null && realm.order >= 6
                && qiBlood.revivalCharges > 0;
        }

        public override float GetDamage() => 0f;
        public override float GetRange() => 10f;

        public override int GetCooldownTicks()
        {
            // 60000 ticks, not shortened by melee skill or by a noCooldown realm.
            return 60000; // 1天冷却
        }

        protected override void ApplyDisableReasons(Command_Action cmd)
        {
            base.ApplyDisableReasons(cmd);
            // The charge message is added only when not cooling down, so while both apply the
            // cooldown reason is the one kept.
            if (!IsOnCooldown && qiBlood.revivalCharges <= 0)
                cmd.Disable("血窍不足");
        }

        public override void Execute()
        {
            if (!CanExecute()) return;
            CancelBusyStance();

            float rng = GetRange();
            var targetingParams = new TargetingParameters
            {
                canTargetPawns = true,
                canTargetBuildings = false,
                canTargetLocations = false,
                canTargetSelf = false,
                validator = t =>
                {
                    var target = t.Thing as Pawn;
                    if (target == null || target == pawn || target.Dead) return false;
                    // Any living pawn other than the caster within 10 cells of the caster is
                    // accepted.
                    return pawn.Position.DistanceTo(target.Position) <= rng;
                }
            };

            Find.Targeter.BeginTargeting(targetingParams, OnTargetSelected, DrawRangeCircle, null, pawn);
        }

        private void OnTargetSelected(LocalTargetInfo target)
        {
            GameComponent_DelayedActions.ExecuteWhenUnpaused(() =>
            {
                // CanExecute is checked again because charges, draft state or cooldown can change
                // between the click and the unpaused tick.
                if (!target.IsValid || !CanExecute()) return;
                var targetPawn = target.Thing as Pawn;
                // An invalid, dead or self target returns before the charge is spent, so nothing
                // is consumed.
                if (targetPawn == null || targetPawn.Dead || targetPawn == pawn) return;

                // 消耗血窍
                qiBlood.revivalCharges--;

                // 施加/刷新末日战狼
                var hediffDef = DefDatabase<HediffDef>.GetNamed("WudaoDoomsdayWolf");
                // A hediff of this def that is not a Hediff_DoomsdayWolf casts to null and is
                // treated as absent.
                var existingWolf = targetPawn.health.hediffSet.GetFirstHediffOfDef(hediffDef) as Hediff_DoomsdayWolf;
                if (existingWolf != null)
                {
                    // 进度拉满
                    existingWolf.progress = 100;
                    // The mark's source passes to the latest caster.
                    existingWolf.sourcePawn = pawn;
                }
                else
                {
                    var hediff = (Hediff_DoomsdayWolf)HediffMaker.MakeHediff(hediffDef, targetPawn);
                    // The source is set before AddHediff, so the hediff already holds its caster
                    // when added.
                    hediff.sourcePawn = pawn;
                    targetPawn.health.AddHediff(hediff);
                }
                FleckMaker.ThrowDustPuff(targetPawn.DrawPos, pawn.Map, 3f);
                MoteMaker.ThrowText(targetPawn.DrawPos, pawn.Map, "末日战狼!", Color.red, 2f);
                // Counts as a use for levelling under the key DoomsdayWolf.
                SetCooldown(GetCooldownTicks());
            });
        }
    }
}
