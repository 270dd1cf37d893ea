/*
 * Every 180 ticks, runs one pulse on the target. Each pulse beats every internal body part with
 * blunt damage scaled by the caster held in sourcePawn, then plants or re-arms a
 * Hediff_ExplosionForce that carries the caster's realm. A hundred pulses take 18000 ticks, five
 * minutes of game time.
 */
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace Wudao
{
    /// <summary>
    /// 狂化 Hediff — 施加在目标身上，每3秒进度-1。
    /// 每次对各内部肉体部位造成实际伤口，并对目标施加炸劲（Hediff_ExplosionForce）。
    /// </summary>
    public class Hediff_DoomsdayWolf : HediffWithComps
    {
        /// <summary>
        /// Counts down from 100, one per pulse; the label shows it out of 100.
        /// </summary>
        public int progress = 100;
        /// <summary>
        /// Ticks since the last pulse. It is saved so a loaded game keeps its place in the 180-tick
        /// cycle.
        /// </summary>
        private int tickCounter = 0;

        // Source pawn for calculating damage
        public Pawn sourcePawn;

        public override void Tick()
        {
            base.Tick();
            if (pawn == null || pawn.Dead) return;

            tickCounter++;
            if (tickCounter >= 180) // 每3秒
            {
                tickCounter = 0;
                progress--;

                // Deal actual damage to body parts
                if (pawn.health?.hediffSet != null)
                {
                    // Calculate damage amount: (7 + 近战技能) * 境界多重 * 技法倍率
                    float baseDamage = 7f;
                    float meleeSkill = sourcePawn?.skills?.GetSkill(SkillDefOf.Melee)?.Level ?? 0;
                    var sourceQiBlood = QiBloodSystem.GetQiBlood(sourcePawn);
                    // Example: melee 12 gives 19, a realm multiplier of 2 makes 38, and a setting
                    // and technique power of 1 leave it at 38. A realm with noCooldown doubles it
                    // to 76, dealt per internal part on each pulse.
                    float damage = baseDamage + meleeSkill;
                    if (sourceQiBlood?.realm != null)
                        damage *= sourceQiBlood.realm.damageMultiplier;
                    float powerMulti = sourceQiBlood != null ? sourceQiBlood.techniquePowerMultiplier : 1f;
                    damage *= WudaoMod.Settings.techniqueDamageMultiplier * powerMulti;
                    if (sourceQiBlood?.realm?.noCooldown == true)
                        damage *= 2f;

                    // Get body parts
                    var parts = pawn.health.hediffSet.GetNotMissingParts().ToList();

                    // Apply damage to each internal body part
                    Harmony_DamageModifier.disableReflection = true;
                    foreach (var part in parts)
                    {
                        // Each internal part takes its own full hit, so total damage per pulse
                        // grows with the number of internal parts the target still has.
                        if (part.depth != BodyPartDepth.Inside) continue;

                        // Apply the actual damage
                        pawn.TakeDamage(new DamageInfo(
                            DamageDefOf.Blunt, damage, 0.5f, -1, null,
                            part, null, DamageInfo.SourceCategory.ThingOrUnknown, null));
                    }
                    // The reflection flag is raised only around this loop and lowered here.
                    Harmony_DamageModifier.disableReflection = false;

                    // Apply explosion force (炸劲)
                    var esHediffDef = DefDatabase<HediffDef>.GetNamed("WudaoExplosionForce", false);
                    // A missing def name yields null here; the pulse then skips the bomb but has
                    // already dealt its damage.
                    if (esHediffDef != null)
                    {
                        var existing = pawn.health.hediffSet.GetFirstHediffOfDef(esHediffDef) as Hediff_ExplosionForce;
                        if (existing != null)
                        {
                            // Re-arming resets the fuse to 180 ticks, adds a stack and hands the
                            // bomb to this caster and realm, so repeated pulses grow one bomb
                            // rather than planting many.
                            existing.ticksRemaining = 180;
                            existing.stacks++;
                            existing.sourceRealm = sourceQiBlood?.realm;
                            existing.sourcePawn = sourcePawn;
                        }
                        else
                        {
                            var es = (Hediff_ExplosionForce)HediffMaker.MakeHediff(esHediffDef, pawn);
                            es.sourceRealm = sourceQiBlood?.realm;
                            es.sourcePawn = sourcePawn;
                            pawn.health.AddHediff(es);
                        }
                    }
                }

                if (pawn.Map != null)
                {
                    FleckMaker.ThrowDustPuff(pawn.DrawPos, pawn.Map, 2f);
                    MoteMaker.ThrowText(pawn.DrawPos, pawn.Map, progress.ToString(), UnityEngine.Color.red, 1f);
                }
                // Removal comes after the pulse's effects, so the last pulse still deals damage
                // and shows its count of 0.
                if (progress <= 0 && !pawn.Dead)
                    pawn.health.RemoveHediff(this);
            }
        }

        public override string LabelInBrackets => string.Format("{0}/100", progress);

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref progress, "progress", 0);
            Scribe_Values.Look(ref tickCounter, "tickCounter", 0);
            Scribe_References.Look(ref sourcePawn, "sourcePawn");
        }
    }
}
