/*
 * Turns corpses on one chosen cell within 5 cells into qi blood for the caster. The validator
 * accepts only cells holding at least one corpse. After the game is unpaused, every corpse with an
 * inner pawn on that cell is destroyed, and the gains are summed and added to the caster's qi
 * blood in one call, with floating text. There is no cooldown.
 */
using System.Linq;
using Verse;
using RimWorld;
using UnityEngine;

namespace Wudao
{
    /// <summary>
    /// 精气吸收 - 吞噬尸体转化气血
    /// 每具尸体: 体型 × 20, 人形 × 2
    /// </summary>
    public class Technique_QiAbsorb : TechniqueBase
    {
        public Technique_QiAbsorb(Pawn pawn, Hediff_QiBlood qiBlood) : base(pawn, qiBlood) { }

        public override string LabelKey => "Wudao.QiAbsorbLabel";
        public override string DescKey => "Wudao.QiAbsorbDesc";
        public override string IconPath => "UI/Commands/QiDrain";
        public override string FallbackIconPath => "UI/Commands/AttackMelee";

        public override bool CanExecute() => !IsOnCooldown && !pawn.Dead && !pawn.Downed && pawn.Drafted;

        public override float GetDamage() => 0f;
        public override float GetRange() => 5f;
        public override int GetCooldownTicks() => 0;

        public override void Execute()
        {
            if (!CanExecute()) return;
            CancelBusyStance();
            float range = GetRange();
            var tp = new TargetingParameters
            {
                canTargetPawns = false, canTargetBuildings = false, canTargetLocations = true, canTargetSelf = false,
                validator = (TargetInfo t) =>
                {
                    if (!t.IsValid) return false;
                    // Distance is measured to the chosen cell, not to any particular corpse.
                    if (pawn.Position.DistanceTo(t.Cell) > range) return false;
                    foreach (var th in pawn.Map.thingGrid.ThingsAt(t.Cell))
                    {
                        if (th is Corpse) return true;
                    }
                    return false;
                }
            };
            Find.Targeter.BeginTargeting(tp, delegate (LocalTargetInfo target)
            {
                GameComponent_DelayedActions.ExecuteWhenUnpaused(delegate ()
                {
                    if (!target.IsValid || !CanExecute()) return;

                    float absorbed = 0f;
                    // The list is copied because Destroy removes things from the cell while it is
                    // being walked.
                    foreach (var th in pawn.Map.thingGrid.ThingsAt(target.Cell).ToList())
                    {
                        var c = th as Corpse;
                        if (c == null || c.InnerPawn == null) continue;
                        // Example: a humanlike of body size 1.0 gives 20 × 2 = 40, and an animal
                        // of body size 0.5 gives 10, so both on one cell give 50.
                        float gain = c.InnerPawn.BodySize * 20f;
                        if (c.InnerPawn.RaceProps.Humanlike) gain *= 2f;
                        absorbed += gain;
                        c.Destroy();
                        FleckMaker.ThrowDustPuff(c.Position.ToVector3Shifted(), pawn.Map, 1.5f);
                    }
                    // If the corpses are gone by the time this runs, no qi blood or text is
                    // produced, but the cooldown call still runs.
                    if (absorbed > 0f)
                    {
                        qiBlood.AddQiBlood(absorbed);
                        MoteMaker.ThrowText(pawn.DrawPos, pawn.Map, string.Format("+{0:F0} 气血", absorbed), Color.green, 2f);
                    }
                    SetCooldown(GetCooldownTicks());
                });
            }, DrawRangeCircle, null, pawn);
        }
    }
}
