/*
 * Lets a pawn of realm order 4 or higher put a timed control hediff on another living, non-animal
 * pawn within 10 cells. The validator rejects a target whose realm is at least the caster's unless
 * the caster's NeuralControl level is above the target's realm order. Once a target is picked and
 * the game is unpaused, an existing control hediff has its timer and controller reset; otherwise a
 * new one is added. The duration grows by 1800 ticks per technique level, and the zero cooldown
 * allows immediate reuse.
 */
using Verse;
using RimWorld;
using UnityEngine;

namespace Wudao
{
    /// <summary>
    /// 精神控制 - 化神+, 10格, 限时操控
    /// CD 0, 可无限操控; 已操控→重置时长
    /// </summary>
    public class Technique_NeuralControl : TechniqueBase
    {
        public Technique_NeuralControl(Pawn pawn, Hediff_QiBlood qiBlood) : base(pawn, qiBlood) { }

        public override string LabelKey => "Wudao.NeuralControlLabel";
        public override string DescKey => "Wudao.NeuralControlDesc";
        public override string IconPath => "UI/Commands/NeuralControl";
        public override string FallbackIconPath => "UI/Commands/AttackMelee";

        /// <summary>
        /// Realm order 4 or higher is required on top of the usual drafted and not-downed checks.
        /// </summary>
        public override bool CanExecute() =>
            !IsOnCooldown && !pawn.Dead && !pawn.Downed && pawn.Drafted && realm != null && realm.order >= 4;

        public override float GetDamage() => 0f;
        public override float GetRange() => 10f;
        public override int GetCooldownTicks() => 0; // 可无限操控

        public override void Execute()
        {
            if (!CanExecute()) return;
            CancelBusyStance();
            var tp = new TargetingParameters
            {
                canTargetPawns = true, canTargetSelf = false, canTargetBuildings = false, canTargetLocations = false,
                validator = (TargetInfo t) =>
                {
                    var p = t.Thing as Pawn;
                    if (p == null || p == pawn || p.Dead) return false;
                    if (p.RaceProps?.Animal == true) return false; // 动物不可操控
                    var enemyQi = QiBloodSystem.GetQiBlood(p);
                    // A missing NeuralControl entry counts as level 0.
                    int techLvl = qiBlood.techLevels.TryGetValue("NeuralControl", out int lv) ? lv : 0;
                    // 目标境界不低于自身且技法等级不超过目标境界 → 不可控
                    if (enemyQi?.realm != null && realm != null && enemyQi.realm.order >= realm.order && techLvl <= enemyQi.realm.order) return false;
                    return pawn.Position.DistanceTo(p.Position) <= GetRange();
                }
            };
            Find.Targeter.BeginTargeting(tp, delegate (LocalTargetInfo target)
            {
                GameComponent_DelayedActions.ExecuteWhenUnpaused(delegate ()
                {
                    Pawn ep = target.Thing as Pawn;
                    if (ep == null || ep.Dead || ep == pawn || !CanExecute()) return;
                    // If the control hediff def is absent, nothing happens and no cooldown is set.
                    HediffDef ncDef = DefDatabase<HediffDef>.GetNamed("WudaoNeuralControl", false);
                    if (ncDef == null) return;
                    // Applying control to an already controlled pawn resets the timer instead of
                    // stacking, and moves control to this caster.
                    var existing = ep.health.hediffSet.GetFirstHediffOfDef(ncDef) as Hediff_NeuralControl;
                    if (existing != null)
                    {
                        // 续时: 基础3600 tick + 每重1800 tick
                        int techLvl = qiBlood.techLevels.TryGetValue("NeuralControl", out int lv) ? lv : 0;
                        // Example: level 2 gives 3600 + 2 × 1800 = 7200 ticks.
                        int dur = 3600 + techLvl * 1800;
                        existing.ticksRemaining = dur;
                        existing.controller = pawn;
                    }
                    else
                    {
                        int techLvl = qiBlood.techLevels.TryGetValue("NeuralControl", out int lv) ? lv : 0;
                        int dur = 3600 + techLvl * 1800;
                        Hediff_NeuralControl hediff = (Hediff_NeuralControl)HediffMaker.MakeHediff(ncDef, ep);
                        // The controller and timer are set before AddHediff, so the hediff holds
                        // them from the moment it is added. The cast throws if the def's hediff
                        // class is a different type.
                        hediff.controller = pawn;
                        hediff.ticksRemaining = dur;
                        ep.health.AddHediff(hediff);
                    }

                    FleckMaker.ThrowDustPuff(ep.DrawPos, pawn.Map, 3f);
                    MoteMaker.ThrowText(ep.DrawPos, pawn.Map, "操控成功!", Color.cyan, 2f);
                    SetCooldown(GetCooldownTicks());
                });
            }, DrawRangeCircle, null, pawn);
        }
    }
}
