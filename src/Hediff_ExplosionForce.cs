/*
 * Counts a fuse down while the carrier is alive and on a map, then detonates once. Detonation hits
 * the carrier, blasts the area and seeds the same hediff on nearby lower-ranked pawns, so blasts
 * chain outward for as long as a realm is attached. Kills are credited to the caster while that
 * pawn still exists, otherwise to the carrier.
 */
using System;
using System.Linq;
using RimWorld;
using Verse;

namespace Wudao
{
    /// <summary>
    /// 炸劲 (Hediff_ExplosionForce) — 目标身上的「潜伏炸弹」。
    /// 持续3秒冒烟警告，到时爆炸并在波及范围内所有低境界对象身上也施加炸劲。
    /// 相邻爆炸重置计时并增加层数。
    /// </summary>
    public class Hediff_ExplosionForce : HediffWithComps
    {
        /// <summary>
        /// The def is cached on first propagation so that later blasts skip the database lookup.
        /// </summary>
        private static HediffDef _explosionForceDef;
        public int ticksRemaining = 180;
        public int stacks = 1;
        // 炸弹来源realm，用于传播时连锁
        public WudaoRealmDef sourceRealm;
        // 炸弹来源pawn，爆炸伤害归功于此人
        public Pawn sourcePawn;
        /// <summary>
        /// Set before Detonate runs, so a tick arriving before removal cannot blow the same bomb
        /// twice.
        /// </summary>
        private bool detonated = false;

        public override void Tick()
        {
            base.Tick();
            if (detonated) return;
            if (pawn == null || pawn.Dead || pawn.health == null) return;
            // Off-map carriers return early, so the fuse pauses rather than running out.
            if (pawn.Map == null) return;

            ticksRemaining--;

            // Visual: subtle steam from the pawn while ticking
            if (ticksRemaining % GenTicks.TicksPerRealSecond == 0)
            {
                if (pawn.Map != null)
                    FleckMaker.ThrowSmoke(pawn.DrawPos, pawn.Map, 1f);
            }

            if (ticksRemaining <= 0)
            {
                detonated = true;
                Detonate();
                if (pawn != null && !pawn.Dead && !pawn.Destroyed)
                    pawn.health.RemoveHediff(this);
            }
        }

        private void Detonate()
        {
            if (pawn == null) return;

            // Damage based on 炸劲 stacks and realm
            float realmRadius = sourceRealm?.order >= 6 ? 5f : sourceRealm?.order >= 5 ? 3.5f : 2.5f;
            // The radius above is 5 cells at rank 6 or more, 3.5 at rank 5, and 2.5 otherwise,
            // including when there is no realm. Damage example: melee 10 gives 25, times a realm
            // multiplier of 2 is 50, times 3 stacks is 150, and the area blast uses half of that,
            // 75.
            float baseDamage = 10f;
            float meleeSkill = sourcePawn?.skills?.GetSkill(SkillDefOf.Melee)?.Level ?? 0;
            float damage = baseDamage + meleeSkill * 1.5f;
            float realmMulti = sourceRealm?.damageMultiplier ?? 1f;
            damage *= realmMulti;
            damage *= stacks;

            // Map and position are read before the carrier is hit, because that hit can kill it
            // and the blast must still happen where it stood.
            Map map = pawn.Map;
            IntVec3 center = pawn.Position;

            // Damage source: original caster so kills are attributed
            Thing damageSource = (sourcePawn != null && !sourcePawn.Destroyed) ? sourcePawn : pawn;

            // Central damage to the "bomb" pawn first (in try-catch to handle invalid limbs)
            try {
                pawn.TakeDamage(new DamageInfo(DamageDefOf.Bomb, damage, 0.3f, -1, damageSource,
                    null, null, DamageInfo.SourceCategory.ThingOrUnknown, null));
            } catch (Exception) { }

            // Area explosion (visual + AoE damage)
            GenExplosion.DoExplosion(
                center, map, realmRadius,
                DamageDefOf.Bomb,
                damageSource,
                (int)(damage * 0.5f),
                0.3f);

            MoteMaker.ThrowText(center.ToVector3Shifted(), map, $"炸劲x{stacks}!", UnityEngine.Color.red, 2f);

            // Propagate 炸劲 to ALL lower-rank pawns within AoE radius
            if (sourceRealm != null)
            {
                if (_explosionForceDef == null)
                    _explosionForceDef = DefDatabase<HediffDef>.GetNamed("WudaoExplosionForce");
                foreach (var otherPawn in map.mapPawns.AllPawnsSpawned.ToList())
                {
                    // The carrier and the credited source are skipped, so a caster never seeds a
                    // bomb on themselves.
                    if (otherPawn == pawn || otherPawn == damageSource) continue;
                    if (otherPawn.Dead) continue;

                    float dist = otherPawn.Position.DistanceTo(center);
                    if (dist > realmRadius) continue;

                    // Only affect lower-rank pawns (non-qi pawns count as realm 0)
                    var otherQiBlood = QiBloodSystem.GetQiBlood(otherPawn);
                    // A pawn is spared only when its realm order is equal or higher; pawns with no
                    // qi blood or no realm are always hit.
                    if (otherQiBlood?.realm != null && otherQiBlood.realm.order >= sourceRealm.order) continue;

                    var existing = otherPawn.health.hediffSet.GetFirstHediffOfDef(_explosionForceDef) as Hediff_ExplosionForce;
                    if (existing != null)
                    {
                        // An existing bomb is re-armed and stacked but keeps its own source and
                        // realm.
                        existing.ticksRemaining = 180;
                        existing.stacks++;
                    }
                    else
                    {
                        var es = (Hediff_ExplosionForce)HediffMaker.MakeHediff(_explosionForceDef, otherPawn);
                        es.sourceRealm = sourceRealm;
                        es.sourcePawn = sourcePawn;
                        otherPawn.health.AddHediff(es);
                    }
                }
            }
        }

        /// <summary>
        /// Whole seconds plus one: 180 ticks reads 4s, 59 reads 1s.
        /// </summary>
        public override string LabelInBrackets => string.Format("{0}s x{1}", ticksRemaining / GenTicks.TicksPerRealSecond + 1, stacks);

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref ticksRemaining, "ticksRemaining", 0);
            Scribe_Values.Look(ref stacks, "stacks", 0);
            Scribe_Defs.Look(ref sourceRealm, "sourceRealm");
            Scribe_References.Look(ref sourcePawn, "sourcePawn");
        }
    }
}
