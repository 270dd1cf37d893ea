/*
 * A drafted cultivator picks a thing within 15 tiles and strikes it with qi. Execute only opens
 * the targeter. The hit, the Dark Jin follow-up, the anesthesia chance, the effects and the
 * cooldown all happen in the selection callback. Damage and cooldown scale with melee level and
 * realm.
 */
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace Wudao
{
    // Gang Jin Blast — Remote qi strike
    //
    // A cultivator can project a blast of qi from fingertips up to 15 tiles away.
    // Damage: 50 + Melee*5, scaled by realm.
    // Cooldown: 600 - Melee*30 ticks, at least 60.

    public class Technique_GangJinBlast : TechniqueBase
    {
        public override string LabelKey => "Wudao.GangJinBlastLabel";
        public override string DescKey => "Wudao.GangJinBlastDesc";
        public override string IconPath => "UI/Commands/RemoteStrike";
        public override string FallbackIconPath => "UI/Commands/AttackMelee";

        public Technique_GangJinBlast(Pawn pawn, Hediff_QiBlood qiBlood)
            : base(pawn, qiBlood) { }

        public override bool CanExecute()
        {
            return !IsOnCooldown && !pawn.Dead && !pawn.Downed
                && !IsBusy() && pawn.Drafted;
        }

        public override float GetDamage()
        {
            // Melee 10 at a 1.2 realm multiplier gives 100, then 120, and this doubles to 240 if
            // the realm has no cooldown.
            float baseDmg = 50f + GetMeleeLevel() * 5f;
            if (realm != null) baseDmg *= realm.damageMultiplier;
            if (realm?.noCooldown == true) baseDmg *= 2f;
            return baseDmg;
        }

        public override float GetRange() => 15f;

        public override int GetCooldownTicks()
        {
            if (realm?.noCooldown == true) return 0;
            // Melee 10 waits 300 ticks, and melee 18 or more reaches the 60-tick floor.
            return Mathf.RoundToInt(Mathf.Max(60, 600 - GetMeleeLevel() * 30));
        }

        public override void Execute()
        {
            if (!CanExecute()) return;

            // The validator rejects plain cells, the caster itself and any thing farther than
            // GetRange from the caster.
            var targetParams = new TargetingParameters
            {
                canTargetPawns = true,
                canTargetBuildings = true,
                canTargetSelf = false,
                validator = t => t.HasThing && t.Thing != pawn &&
                    pawn.Position.DistanceTo(t.Thing.Position) <= GetRange()
            };

            Find.Targeter.BeginTargeting(targetParams, OnTargetSelected, null, null, pawn);
        }

        private void OnTargetSelected(LocalTargetInfo t)
        {
            // CanExecute is checked again because the pawn may be undrafted, downed or on cooldown
            // by the time a target is clicked.
            if (!t.IsValid || !CanExecute()) return;

            var target = t.Thing;
            if (target == null || target == pawn) return;

            float damage = GetDamage();
            var damageInfo = new DamageInfo(
                DefDatabase<DamageDef>.GetNamed("WudaoGangJin"),
                damage, 1f, -1f, pawn);
            target.TakeDamage(damageInfo);

            // Dark Jin is based on the blast's computed damage, and it does nothing if the target
            // is not a pawn.
            Technique_DarkJin.ApplyDarkJinDamage(pawn, target as Pawn, damage);

            if (Rand.Chance(0.3f))
            {
                var victim = target as Pawn;
                if (victim != null && !victim.Dead && !victim.RaceProps.IsMechanoid)
                    victim.health.AddHediff(HediffDefOf.Anesthetic);
            }

            MoteMaker.ThrowText(target.DrawPos, pawn.Map, damage.ToString("F0"),
                Color.cyan, -1f);
            FleckMaker.ThrowDustPuff(target.DrawPos, pawn.Map, 2f);
            // Four small puffs at 20, 40, 60 and 80 percent of the way trace a line from caster to
            // target.
            for (int i = 1; i <= 4; i++)
                FleckMaker.ThrowDustPuff(
                    Vector3.Lerp(pawn.DrawPos, target.DrawPos, i / 5f), pawn.Map, 0.5f);

            // The cooldown starts only after a hit, so a cancelled or rejected selection costs
            // nothing.
            SetCooldown(GetCooldownTicks());
        }
    }
}
