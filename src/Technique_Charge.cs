/*
 * Implements a straight-line charge: the player picks a cell between 2 cells and the level-based
 * range away, and on the next unpaused tick the line to that cell is walked one cell at a time. At
 * each step the line cell and a square band around it, which widens with move level, damage every
 * pawn and every hit-point object there at most once per charge. The caster ends on the last
 * walkable cell reached. Damage and range depend only on move level, and the cooldown is zero.
 */
using RimWorld;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;
using Verse.AI;

namespace Wudao
{
    /// <summary>
    /// 横冲直撞绝招：选择路线 → 沿直线碾压前进 → 宽度有招式等级加成
    /// </summary>
    public class Technique_Charge : TechniqueBase
    {
        public override string LabelKey => "Wudao.ChargeLabel";
        public override string DescKey => "Wudao.ChargeDesc";
        public override string IconPath => "UI/Commands/BuddhaThrow";
        public override string FallbackIconPath => "UI/Commands/AttackMelee";

        public Technique_Charge(Pawn pawn, Hediff_QiBlood qiBlood) : base(pawn, qiBlood) { }

        public override bool CanExecute()
        {
            // Needs realm order 3 or higher; a pawn without realm data cannot charge.
            return !IsOnCooldown
                && !pawn.Dead && !pawn.Downed && pawn.Drafted
                && realm != null && realm.order >= 3;
        }

        public override float GetDamage()
        {
            int techLvl = GetTechLevel();
            // Damage here ignores melee skill, realm and the settings multiplier: level 0 deals
            // 10, level 3 deals 25.
            return 10f + techLvl * 5f;
        }

        public override float GetRange()
        {
            int techLvl = GetTechLevel();
            // Level 0 reaches 5 cells, level 3 reaches 11.
            return 5f + techLvl * 2f;
        }

        /// <summary>
        /// Zero, yet SetCooldown still runs after each charge, which is what adds XP toward the
        /// next level.
        /// </summary>
        public override int GetCooldownTicks() => 0;

        public override void Execute()
        {
            if (!CanExecute()) return;
            CancelBusyStance();

            // Range, damage and the start cell are captured when targeting begins and reused by
            // the delayed charge.
            float range = GetRange();
            float damage = GetDamage();
            var startPos = pawn.Position;

            var targetingParams = new TargetingParameters
            {
                canTargetPawns = false,
                canTargetBuildings = false,
                canTargetLocations = true,
                canTargetSelf = false,
                validator = t =>
                {
                    if (!t.IsValid) return false;
                    var cell = t.Cell;
                    var diff = cell - pawn.Position;
                    float dist = diff.LengthHorizontal;
                    // Straight-line distance from the caster's current cell: targets closer than 2
                    // or beyond range are rejected.
                    return dist >= 2 && dist <= range;
                }
            };

            Find.Targeter.BeginTargeting(targetingParams, delegate (LocalTargetInfo target)
            {
                GameComponent_DelayedActions.ExecuteWhenUnpaused(delegate
                {
                    if (!target.IsValid || !CanExecute()) return;
                    var targetCell = target.Cell;

                    // 计算半宽：techLevel 的 1/10 向上取整
                    float techLvl = GetTechLevel();
                    float extra = techLvl * 0.1f;
                    // Example: level 0 gives halfWidth 0 and only the line is hit; level 5 gives
                    // ceil(0.5) = 1, a 3×3 square at each step; level 15 gives ceil(1.5) = 2, a
                    // 5×5 square.
                    int halfWidth = Mathf.CeilToInt(extra);

                    // 预计算周围偏移量：排除中间(0,0)
                    var lateralOffsets = new List<IntVec3>();
                    for (int x = -halfWidth; x <= halfWidth; x++)
                    {
                        for (int y = -halfWidth; y <= halfWidth; y++)
                        {
                            if (x == 0 && y == 0) continue;
                            lateralOffsets.Add(new IntVec3(x, 0, y));
                        }
                    }

                    // Shared across all steps, so a pawn or object inside several overlapping
                    // squares is damaged only once per charge.
                    var hitThings = new HashSet<Thing>();
                    var finalPos = startPos;

                    // 沿路线逐格推进
                    var path = GenSight.PointsOnLineOfSight(startPos, targetCell);
                    foreach (var cell in path)
                    {
                        if (cell == startPos) continue;
                        if (!cell.InBounds(pawn.Map)) break;

                        FleckMaker.ThrowDustPuff(cell.ToVector3Shifted(), pawn.Map, 1f);

                        // 中间格
                        DamageCell(cell, ref hitThings, damage);
                        // 周围偏移格
                        foreach (var offset in lateralOffsets)
                            DamageCell(cell + offset, ref hitThings, damage);

                        // Unwalkable cells are still damaged and passed over; the caster lands on
                        // the last walkable cell seen, which may lie beyond an obstacle.
                        if (cell.Walkable(pawn.Map))
                            finalPos = cell;
                    }

                    // 角色移动到最终位置
                    if (finalPos != startPos)
                    {
                        pawn.Position = finalPos;
                        pawn.Notify_Teleported(true, true);
                    }

                    // If no walkable cell was reached the caster stays in place, while the damage
                    // along the line still applies.
                    FleckMaker.ThrowDustPuff(pawn.DrawPos, pawn.Map, 3f);
                    SetCooldown(GetCooldownTicks());
                });
            }, delegate (LocalTargetInfo t)
            {
                DrawRangeCircle(t);
            }, null, pawn);
        }

        /// <summary>
        /// Damages pawns standing on c first, then non-pawn objects there that use hit points; each
        /// is added to hitThings before its damage, so a repeat visit or a throwing damage call
        /// does not hit it again.
        /// </summary>
        private void DamageCell(IntVec3 c, ref HashSet<Thing> hitThings, float damage)
        {
            if (!c.InBounds(pawn.Map)) return;

            // The whole spawned-pawn list is scanned for each cell and filtered by position; it is
            // copied because damage can kill pawns and change the list.
            foreach (var thing in pawn.Map.mapPawns.AllPawnsSpawned.ToList())
            {
                if (thing == pawn || thing.Position != c || hitThings.Contains(thing)) continue;

                hitThings.Add(thing);
                try
                {
                    thing.TakeDamage(new DamageInfo(
                        DamageDefOf.Blunt, damage, 0.5f, -1f, pawn));
                }
                catch (System.Exception)
                {
                    // 忽略伤害处理异常（如目标死亡）
                }
            }

            // Pawns are skipped here since the loop above already handled them; the cell's
            // contents are copied because destroying an object changes them.
            foreach (var thing in pawn.Map.thingGrid.ThingsAt(c).ToList())
            {
                if (thing is Pawn || thing == pawn) continue;
                if (hitThings.Contains(thing)) continue;
                if (!thing.def.useHitPoints) continue;

                hitThings.Add(thing);
                try
                {
                    thing.TakeDamage(new DamageInfo(
                        DamageDefOf.Blunt, damage, 0.5f, -1f, pawn));
                }
                catch (System.Exception)
                {
                    // 忽略损坏建筑时的异常
                }
            }
        }
    }
}
