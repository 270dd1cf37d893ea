/*
 * Implements a drafted close-range strike. Execute opens a targeter that is limited to things
 * within range, and the chosen target is hit only after the game is unpaused. Damage grows with
 * melee level and several multipliers, and the cooldown starts only when a hit lands.
 */
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;
using UnityEngine;

namespace Wudao
{
    public class Technique_SplittingFist : TechniqueBase
    {
        private float baseDamage = 7f;
        private float damagePerLevel = 1f;

        public override string LabelKey { get { return "Wudao.SplittingFistLabel"; } }
        public override string DescKey { get { return "Wudao.SplittingFistDesc"; } }
        public override string IconPath { get { return "UI/Commands/SplittingFist"; } }
        public override string FallbackIconPath { get { return "UI/Commands/AttackMelee"; } }

        public Technique_SplittingFist(Pawn pawn, Hediff_QiBlood qiBlood) : base(pawn, qiBlood) { }

        public override bool CanExecute()
        {
            // Requiring the draft keeps the command unusable for undrafted pawns, as well as for
            // downed, dead or cooling-down ones.
            return !IsOnCooldown && !pawn.Dead && !pawn.Downed && pawn.Drafted;
        }

        public override float GetDamage()
        {
            // Damage is a base of 7 plus 1 per melee level, then scaled by the realm, effective
            // and technique multipliers. For example, level 10 with every multiplier at 1 gives
            // 17, or 34 in a noCooldown realm.
            float dmg = baseDamage + GetMeleeLevel() * damagePerLevel;
            if (realm != null) dmg *= realm.damageMultiplier;
            dmg *= GetEffectiveDamageMultiplier();
            dmg *= GetTechDamageMultiplier();
            if (realm?.noCooldown == true) dmg *= 2f;
            return dmg;
        }

        public override float GetRange() => 3f * GetTechRangeMultiplier();
        public override int GetCooldownTicks()
        {
            if (realm?.noCooldown == true) return 0;
            // The cooldown falls by 15 ticks per melee level from 300 and is clamped at zero, so
            // level 10 gives 150 ticks and level 20 or above gives none.
            return Mathf.RoundToInt(Mathf.Max(0, 300 - GetMeleeLevel() * 15));
        }

        public override void Execute()
        {
            if (!CanExecute()) return;
            CancelBusyStance();

            float rng = GetRange();
            var targetingParams = new TargetingParameters()
            {
                canTargetPawns = true,
                canTargetBuildings = true,
                canTargetSelf = false,
                validator = (TargetInfo t) =>
                {
                    if (!t.HasThing) return false;
                    if (t.Thing == pawn) return false;
                    if (t.Thing.def.defName == "SteamGeyser") return false;
                    return t.Thing.Position.DistanceTo(pawn.Position) <= rng;
                }
            };

            Find.Targeter.BeginTargeting(targetingParams,
                OnTargetSelected,
                DrawRangeCircle, null, pawn, null, null, true, null, null);
        }

        private void OnTargetSelected(LocalTargetInfo t)
        {
            GameComponent_DelayedActions.ExecuteWhenUnpaused(() =>
            {
                // This is checked again because the pawn may have been undrafted, downed or put on
                // cooldown between selection and unpause.
                if (!t.IsValid || !CanExecute()) return;
                Thing victim = t.Thing;
                if (victim == null || victim == pawn) return;

                float dmg = GetDamage();
                // Falls back to blunt damage when the custom damage def is absent. The hit carries
                // 0.5 armor penetration and names the caster as instigator.
                DamageDef darkJin = DefDatabase<DamageDef>.GetNamed("WudaoDarkJin", false) ?? DamageDefOf.Blunt;
                victim.TakeDamage(new DamageInfo(darkJin, dmg, 0.5f, -1f, pawn));

                MoteMaker.ThrowText(victim.DrawPos, pawn.Map, dmg.ToString("F0"), Color.white);
                FleckMaker.ThrowDustPuff(victim.DrawPos, pawn.Map, 2f);

                SetCooldown(GetCooldownTicks());
            });
        }
    }
}
