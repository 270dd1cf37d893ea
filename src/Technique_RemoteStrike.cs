/*
 * Strikes a pawn or building in range with blunt damage, or sets off an explosion when an empty
 * cell is chosen. Execute opens targeting, and OnTargetSelected defers the effect through the
 * delayed-action component. At that moment it recomputes damage and then sets a cooldown based on
 * melee level. Range, damage and blast radius all scale with realm order.
 */
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.Sound;

namespace Wudao
{
    // 天外飞仙：借风踏虚飘出数米外攻击目标
    public class Technique_RemoteStrike : TechniqueBase
    {
        public override string LabelKey => "Wudao.SkyStrikeLabel";
        public override string DescKey => "Wudao.SkyStrikeDesc";
        // 使用专用图标
        public override string IconPath => "UI/Commands/RemoteStrike";
        public override string FallbackIconPath => "UI/Commands/AttackMelee";

        private float baseDamage = 10f;
        private float damagePerLevel = 1.5f;

        public Technique_RemoteStrike(Pawn pawn, Hediff_QiBlood qiBlood) : base(pawn, qiBlood) { }

        public override bool CanExecute()
        {
            return !IsOnCooldown && !pawn.Dead && !pawn.Downed && pawn.Drafted;
        }

        public override float GetDamage()
        {
            // Melee level 10 gives 10 + 15 = 25 before multipliers, and a realm multiplier of 2
            // makes 50. Realms with armor penetration of 1 or more add ×1.5, and no-cooldown
            // realms double the result.
            float dmg = baseDamage + GetMeleeLevel() * damagePerLevel;
            if (realm != null) dmg *= realm.damageMultiplier;
            if (realm?.armorPenetration >= 1.0f) dmg *= 1.5f;
            dmg *= GetEffectiveDamageMultiplier();
            dmg *= GetTechDamageMultiplier();
            if (realm?.noCooldown == true) dmg *= 2f;
            return dmg;
        }

        public override float GetRange()
        {
            if (realm == null) return 5f;
            float baseRange;
            // Realm orders 4, 5 and 6 reach 7, 13 and 20 cells. Any other order, or no realm, uses
            // 5, and all values are scaled by the technique's range multiplier.
            switch (realm.order)
            {
                case 4: baseRange = 7f; break;
                case 5: baseRange = 13f; break;
                case 6: baseRange = 20f; break;
                default: baseRange = 5f; break;
            }
            return baseRange * GetTechRangeMultiplier();
        }

        public override int GetCooldownTicks()
        {
            if (realm?.noCooldown == true) return 0;
            // Each melee level cuts 25 ticks, floored at 0, so level 8 waits 300 ticks and level
            // 20 or more waits none.
            return Mathf.RoundToInt(Mathf.Max(0, 500 - GetMeleeLevel() * 25));
        }

        public override void Execute()
        {
            if (!CanExecute()) return;
            CancelBusyStance();
            float range = GetRange();
            TargetingParameters parameters = new TargetingParameters
            {
                canTargetPawns = true,
                canTargetBuildings = true,
                canTargetLocations = true,
                canTargetSelf = false,
                mapObjectTargetsMustBeAutoAttackable = false,
                validator = (TargetInfo t) =>
                {
                    if (t.HasThing)
                    {
                        // Geysers and dead pawns are excluded. Distance is measured to the thing's
                        // own position, or to the clicked cell when there is no thing.
                        if (t.Thing == pawn || t.Thing.def.defName == "SteamGeyser") return false;
                        Pawn targetPawn = t.Thing as Pawn;
                        if (targetPawn != null && targetPawn.Dead) return false;
                    }

                    return pawn.Position.DistanceTo(t.HasThing ? t.Thing.Position : t.Cell) <= range;
                }
            };

            Find.Targeter.BeginTargeting(parameters, OnTargetSelected, delegate (LocalTargetInfo t) { DrawRangeCircle(t); }, null, pawn);
        }

        private void OnTargetSelected(LocalTargetInfo t)
        {
            GameComponent_DelayedActions.ExecuteWhenUnpaused(delegate
            {
                // Availability is checked again after the delay, so a cooldown or undrafting in
                // between cancels the strike.
                if (!t.IsValid || !CanExecute()) return;

                Thing victim = t.Thing;
                IntVec3 targetPosition = t.Cell;

                float damage = GetDamage();
                if (victim != null)
                {
                    victim.TakeDamage(new DamageInfo(DamageDefOf.Blunt, damage, 0.3f, -1f, pawn));
                    MoteMaker.ThrowText(victim.DrawPos, pawn.Map, damage.ToString("F0"), Color.white);
                    FleckMaker.ThrowDustPuff(victim.DrawPos, pawn.Map, 1.5f);
                    ThrowEnergyWave(pawn.DrawPos, victim.DrawPos, pawn.Map);
                }
                else
                {
                    // Empty cells explode with radius 5 at order 6 and above, 3.5 at order 5, and
                    // 2.5 otherwise. The blast deals half the strike damage, rounded, so 50
                    // becomes 25.
                    float explosionRadius = realm?.order >= 6 ? 5f : (realm?.order >= 5 ? 3.5f : 2.5f);
                    GenExplosion.DoExplosion(targetPosition, pawn.Map, explosionRadius, DamageDefOf.Bomb, pawn, Mathf.RoundToInt(damage * 0.5f), 0.3f);
                    ThrowEnergyWave(pawn.DrawPos, targetPosition.ToVector3Shifted(), pawn.Map);
                }

                SetCooldown(GetCooldownTicks());
            });
        }

        private static void ThrowEnergyWave(Vector3 from, Vector3 to, Map map)
        {
            Vector3 direction = (to - from).normalized;
            float distance = Vector3.Distance(from, to);
            // Puffs are thrown every 2 units along the line, so distance 10 gives bursts at 2, 4,
            // 6, 8 and 10. Each burst is one full-size puff and two half-size puffs offset ±0.5 on
            // x. A distance under 1 gives no bursts.
            int steps = Mathf.RoundToInt(distance / 2f);
            
            for (int i = 1; i <= steps; i++)
            {
                Vector3 pos = from + direction * (i * 2f);
                FleckMaker.ThrowDustPuff(pos, map, 1.0f);
                FleckMaker.ThrowDustPuff(pos + new Vector3(0.5f, 0, 0), map, 0.5f);
                FleckMaker.ThrowDustPuff(pos + new Vector3(-0.5f, 0, 0), map, 0.5f);
            }
        }
    }
}
