/*
 * Implements a two-step grab and throw: the player first picks a pawn within 3 cells, then a
 * landing cell within the realm-based throw range, and the throw itself runs on the next unpaused
 * tick. The grabbed pawn is staggered on grab, moved to the chosen cell, staggered again and hit
 * with blunt damage, while other pawns at or beside the landing cell take half that damage. The
 * cooldown is set only at the end of the throw, so cancelling either targeting step starts no
 * cooldown and gains no XP.
 */
using RimWorld;
using System.Linq;
using UnityEngine;
using Verse;
using Verse.AI;

namespace Wudao
{
    /// <summary>
    /// 佛怒火莲绝招：抓取敌人 → 选择投掷地点 → 敌人大范围位移+高伤
    /// </summary>
    public class Technique_BuddhaThrow : TechniqueBase
    {
        private const int BaseCooldown = 600;

        public override string LabelKey => "Wudao.BuddhaThrowLabel";
        public override string DescKey => "Wudao.BuddhaThrowDesc";
        public override string IconPath => "UI/Commands/BuddhaThrow";
        public override string FallbackIconPath => "UI/Commands/AttackMelee";

        public Technique_BuddhaThrow(Pawn pawn, Hediff_QiBlood qiBlood) : base(pawn, qiBlood) { }

        public override bool CanExecute()
        {
            return !IsOnCooldown && !pawn.Dead && !pawn.Downed && pawn.Drafted;
        }

        public override float GetDamage()
        {
            // Example: melee 10 gives 15 + 15 = 30, then scaled by the realm multiplier, the
            // settings and technique multiplier, and +10% per move level.
            float power = 15f + GetMeleeLevel() * 1.5f;
            if (realm != null) power *= realm.damageMultiplier;
            power *= GetEffectiveDamageMultiplier();
            power *= GetTechDamageMultiplier();
            return power;
        }

        public override float GetRange()
        {
            if (realm == null) return 5f;
            float baseRange;
            // Orders 2 and 3, and any order not listed, share the default 5 cells. Example: order
            // 5 at move level 2 throws up to 12 × 1.1 = 13.2 cells.
            switch (realm.order)
            {
                case 2: // 学武
                case 3: // 练武
                    baseRange = 5f;
                    break;
                case 4: // 明武
                    baseRange = 7f;
                    break;
                case 5: // 化武
                    baseRange = 12f;
                    break;
                case 6: // 通武
                    baseRange = 20f;
                    break;
                default:
                    baseRange = 5f;
                    break;
            }
            return baseRange * GetTechRangeMultiplier();
        }

        public override int GetCooldownTicks()
        {
            // A realm flagged noCooldown lets the move be used again at once.
            if (realm?.noCooldown == true) return 0;
            // 30 ticks less per melee level with a floor of 60: melee 10 gives 300 ticks, melee 18
            // or higher gives 60.
            return Mathf.RoundToInt(Mathf.Max(60, BaseCooldown - GetMeleeLevel() * 30));
        }

        public override void Execute()
        {
            if (!CanExecute()) return;
            CancelBusyStance();

            var targetingParams = new TargetingParameters
            {
                canTargetPawns = true,
                canTargetAnimals = true,
                canTargetHumans = true,
                canTargetMechs = true,
                canTargetSelf = false,
                canTargetBuildings = false,
                canTargetLocations = false,
                neverTargetIncapacitated = false,
                validator = t =>
                {
                    var target = t.Thing as Pawn;
                    if (target == null || target == pawn || target.Dead) return false;
                    // Mechanoids can be grabbed only once downed.
                    if (target.RaceProps.IsMechanoid && !target.Downed) return false;
                    var targetQiBlood = QiBloodSystem.GetQiBlood(target);
                    // A target whose realm order is higher than the caster's is rejected; equal or
                    // lower order, or either side lacking realm data, passes.
                    if (targetQiBlood?.realm != null && realm != null && targetQiBlood.realm.order > realm.order) return false;
                    // Grab reach is a fixed 3 cells regardless of realm or move level.
                    return pawn.Position.DistanceTo(target.Position) <= 3f;
                }
            };

            // 抓取目标选择时的范围指示
            System.Action<LocalTargetInfo> drawDynamicRange = t =>
            {
                GenDraw.DrawTargetHighlight(t);
                GenDraw.DrawRadiusRing(pawn.Position, 3f);
            };

            // 目标锁定帧：Stagger延迟到 ExecuteWhenUnpaused
            Find.Targeter.BeginTargeting(targetingParams, (LocalTargetInfo grabTarget) =>
            {
                var grabbed = grabTarget.Thing as Pawn;
                if (grabbed == null) return;

                // Applies a 300-tick stagger with the 0.17 factor once the game is unpaused.
                GameComponent_DelayedActions.ExecuteWhenUnpaused(() =>
                {
                    grabbed.stances?.stagger?.StaggerFor(300, 0.17f);
                });

                // 抓取后选择投掷地点
                float throwRange = GetRange();
                // Landing distance is measured from the caster, not from the grabbed pawn, and the
                // landing cell must be walkable.
                var throwParams = new TargetingParameters
                {
                    canTargetLocations = true,
                    canTargetPawns = false,
                    canTargetBuildings = false,
                    canTargetSelf = false,
                    mapObjectTargetsMustBeAutoAttackable = false,
                    validator = t => pawn.Position.DistanceTo(t.Cell) <= throwRange && t.Cell.Walkable(pawn.Map)
                };

                Find.Targeter.BeginTargeting(throwParams, (LocalTargetInfo throwTarget) =>
                {
                    GameComponent_DelayedActions.ExecuteWhenUnpaused(() =>
                    {
                        if (!CanExecute() || grabbed.Dead || !grabbed.Spawned) return;
                        DoThrow(grabbed, throwTarget.Cell);
                    });
                }, (LocalTargetInfo t) =>
                {
                    GenDraw.DrawTargetHighlight(t);
                    GenDraw.DrawRadiusRing(pawn.Position, throwRange);
                }, null, pawn);
            }, drawDynamicRange, null, pawn);
        }

        private void DoThrow(Pawn grabbed, IntVec3 targetCell)
        {
            // Read once so the landing hit, the half-damage splash and the floating number all use
            // the same value.
            float damage = GetDamage();

            // 投掷轨迹粒子特效
            Vector3 start = grabbed.DrawPos;
            Vector3 end = targetCell.ToVector3Shifted();
            // Five dust puffs at 20%, 40%, up to 100% of the way from the grabbed pawn to the
            // landing cell, each shifted up to 0.3 cells along z.
            for (int i = 1; i <= 5; i++)
            {
                Vector3 pos = Vector3.Lerp(start, end, i / 5f);
                FleckMaker.ThrowDustPuff(pos + new Vector3(0, 0, Rand.Range(-0.3f, 0.3f)), pawn.Map, 1f);
            }

            // 传送到目标位置
            grabbed.Position = targetCell;
            grabbed.Notify_Teleported(false, true);

            // 眩晕
            grabbed.stances?.stagger?.StaggerFor(60, 0.17f);

            // 落地伤害
            grabbed.TakeDamage(new DamageInfo(
                DamageDefOf.Blunt,
                damage,
                0.5f,
                -1f,
                pawn
            ));

            // 范围冲击：落点周围1格内其他单位
            var nearbyPawns = pawn.Map.mapPawns.AllPawnsSpawned.ToList();
            foreach (var target in nearbyPawns)
            {
                if (target == pawn || target == grabbed || target.Dead) continue;
                float dist = target.Position.DistanceTo(targetCell);
                // Distance 1 or less covers the landing cell and its four orthogonal neighbours;
                // diagonal neighbours, about 1.41 away, fall outside.
                if (dist <= 1f)
                {
                    // Half the throw damage with 0.3 armour penetration; e.g. a 30-damage throw
                    // splashes 15.
                    target.TakeDamage(new DamageInfo(
                        DamageDefOf.Blunt,
                        damage * 0.5f,
                        0.3f,
                        -1f,
                        pawn
                    ));
                    FleckMaker.ThrowDustPuff(target.DrawPos, pawn.Map, 1f);
                }
            }

            // 落地特效
            MoteMaker.ThrowText(grabbed.DrawPos, pawn.Map, damage.ToString("F0"), Color.white);

            // Starts the cooldown and adds one use toward the next move level.
            SetCooldown(GetCooldownTicks());
        }
    }
}
