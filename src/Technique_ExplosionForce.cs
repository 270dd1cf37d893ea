/*
 * Marks one pawn within the realm-based range with the WudaoExplosionForce hediff or, if the pawn
 * already has it, resets its timer to 180 ticks and adds a stack. Targeting starts at once; the
 * hediff change, the visual feedback and the cooldown happen on the next unpaused tick. A target
 * of equal or higher realm can be chosen only once this move's level exceeds that realm's order.
 */
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace Wudao
{
    /// <summary>
    /// 炸劲绝招：指定一个敌人，施加 WudaoExplosionForce hediff
    /// 范围由境界决定，重复施加叠加层数
    /// </summary>
    public class Technique_ExplosionForce : TechniqueBase
    {
        private const int BaseCooldown = 600;

        public override string LabelKey => "Wudao.ExplosionForceLabel";
        public override string DescKey => "Wudao.ExplosionForceDesc";
        public override string IconPath => "UI/Commands/ExplosionForce";
        public override string FallbackIconPath => "UI/Commands/AttackMelee";

        public Technique_ExplosionForce(Pawn pawn, Hediff_QiBlood qiBlood) : base(pawn, qiBlood) { }

        public override bool CanExecute()
        {
            // Needs realm order 5 or higher; a pawn without realm data cannot use it.
            return !IsOnCooldown && !pawn.Dead && !pawn.Downed && pawn.Drafted
                && realm != null && realm.order >= 5;
        }

        public override float GetDamage()
        {
            // No direct damage; the effect comes from the hediff, so the description shows 0.0.
            return 0f;
        }

        public override float GetRange()
        {
            if (realm == null) return 3f;
            // Since use needs order 5 or more, the range in use is 6 cells at order 5 and 8 at
            // order 6.
            switch (realm.order)
            {
                case 3: return 3f;
                case 4: return 4f;
                case 5: return 6f;
                case 6: return 8f;
                default: return 3f;
            }
        }

        public override int GetCooldownTicks()
        {
            if (realm?.noCooldown == true) return 0;
            // Fixed 600 ticks, not reduced by melee skill or move level.
            return BaseCooldown;
        }

        public override void Execute()
        {
            if (!CanExecute()) return;
            CancelBusyStance();

            var targetingParams = new TargetingParameters
            {
                canTargetPawns = true,
                canTargetSelf = false,
                canTargetBuildings = false,
                canTargetLocations = false,
                validator = t =>
                {
                    var target = t.Thing as Pawn;
                    if (target == null || target == pawn || target.Dead) return false;
                    // 目标境界不低于自身时，需招式等级高于目标境界
                    var targetQB = QiBloodSystem.GetQiBlood(target);
                    // Reads the level under the ExplosionForce key, the same entry GetTechLevel
                    // reads for this class.
                    int myTechLvl = qiBlood.techLevels.TryGetValue("ExplosionForce", out int lv) ? lv : 0;
                    // Example: caster order 5 and target order 5 is rejected at move level 5 or
                    // below and allowed at 6; a lower-order target or one without realm data skips
                    // this check.
                    if (targetQB?.realm != null && realm != null && targetQB.realm.order >= realm.order && myTechLvl <= targetQB.realm.order) return false;
                    // Range is evaluated again on each validator call.
                    return pawn.Position.DistanceTo(target.Position) <= GetRange();
                }
            };

            Find.Targeter.BeginTargeting(targetingParams, (LocalTargetInfo target) =>
            {
                GameComponent_DelayedActions.ExecuteWhenUnpaused(() =>
                {
                    var targetPawn = target.Thing as Pawn;
                    if (targetPawn == null || targetPawn.Dead || targetPawn == pawn || !CanExecute()) return;

                    var hediffDef = DefDatabase<HediffDef>.GetNamed("WudaoExplosionForce", true);
                    var existing = targetPawn.health.hediffSet.GetFirstHediffOfDef(hediffDef) as Hediff_ExplosionForce;
                    if (existing != null)
                    {
                        // A refresh resets the remaining time to 180 ticks and takes over the
                        // source realm and caster, so the newest caster's realm applies to the
                        // whole stack.
                        existing.ticksRemaining = 180;
                        existing.stacks++;
                        existing.sourceRealm = realm;
                        existing.sourcePawn = pawn;
                    }
                    else
                    {
                        var hediff = (Hediff_ExplosionForce)HediffMaker.MakeHediff(hediffDef, targetPawn);
                        hediff.sourceRealm = realm;
                        hediff.sourcePawn = pawn;
                        targetPawn.health.AddHediff(hediff);
                    }

                    // A new mark is shown as x1; a refreshed one shows the stack count after the
                    // increment.
                    int stacks = existing != null ? existing.stacks : 1;
                    FleckMaker.ThrowDustPuff(targetPawn.DrawPos, pawn.Map, 2f);
                    MoteMaker.ThrowText(targetPawn.DrawPos, pawn.Map, $"炸劲入体 x{stacks}!", Color.red, 1.5f);

                    // If the target died or vanished, or the caster can no longer act, before the
                    // unpaused tick, the early return above skips this cooldown and the XP gain.
                    SetCooldown(GetCooldownTicks());
                });
            }, DrawRangeCircle, null, pawn);
        }
    }
}
