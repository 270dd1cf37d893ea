/*
 * Reshapes hits on a Thing through one Harmony patch of TakeDamage. The prefix runs before damage
 * lands and can cancel or resize it. High-realm corpses take nothing, and a doom mark doubles
 * damage. Defender passives (small hits ignored, an aura-backed block, reduction with reflection)
 * and attacker armour piercing also adjust the hit. The postfix runs afterwards, only for
 * pawn-on-pawn hits: it grants the attacker combat experience, fires attacker passives (pressure,
 * internal scars, extra strikes, knockback, fire) and the defender's blade counter. Several
 * passives deal damage themselves and re-enter this patch, so static flags and a set of reflecting
 * pawns stop those chains from nesting.
 */
using HarmonyLib;
using RimWorld;
using Verse;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

namespace Wudao
{
    // 伤害全效果统一处理
    [HarmonyPatch(typeof(Thing), nameof(Thing.TakeDamage))]
    internal static class Harmony_DamageModifier
    {
        /// <summary>
        /// Defenders in the middle of reflecting a hit. If the reflected damage comes back to a
        /// marked pawn, that pawn neither reflects again nor runs the postfix passives, which
        /// breaks A-to-B-to-A loops.
        /// </summary>
        private static HashSet<Pawn> reflectingPawns = new HashSet<Pawn>();
        /// <summary>
        /// Set while Striker's extra hits are dealt, so their nested postfix calls skip Striker.
        /// The other postfix steps still run for each extra hit.
        /// </summary>
        private static bool _inStriker = false;
        /// <summary>
        /// Set while a blade counter hits the attacker, so that hit's own postfix cannot start
        /// another counter.
        /// </summary>
        private static bool _inBladeRetaliation = false;
        /// <summary>
        /// Set while a knockback is applied, so its collision hits' own postfix cannot start
        /// another knockback.
        /// </summary>
        private static bool _inKnockback = false;

        // 寂灭·末狼标记
        private static HediffDef WudaoDoomsdayWolfDef => _wudaoDoomsdayWolfDef ?? (_wudaoDoomsdayWolfDef = DefDatabase<HediffDef>.GetNamed("WudaoDoomsdayWolf", false));
        /// <summary>
        /// Backing fields for the lazily looked-up defs. GetNamed is called with false, so a field
        /// stays null while its def is missing, and the property retries on every access.
        /// </summary>
        private static HediffDef _wudaoDoomsdayWolfDef;
        private static HediffDef WudaoPressureDef => _wudaoPressureDef ?? (_wudaoPressureDef = DefDatabase<HediffDef>.GetNamed("WudaoPressure", false));
        private static HediffDef _wudaoPressureDef;
        private static HediffDef WudaoInternalScarDef => _wudaoInternalScarDef ?? (_wudaoInternalScarDef = DefDatabase<HediffDef>.GetNamed("WudaoInternalScar", false));
        private static HediffDef _wudaoInternalScarDef;
        private static DamageDef WudaoBladeQiDef => _wudaoBladeQiDef ?? (_wudaoBladeQiDef = DefDatabase<DamageDef>.GetNamed("WudaoBladeQi", false));
        private static DamageDef _wudaoBladeQiDef;
        /// <summary>
        /// Filled by ApplyPressureDebuff on first use rather than through a property.
        /// </summary>
        private static DamageDef _wudaoPressureDmgDef;
        /// <summary>
        /// When true, the reduction-and-reflection step is skipped for every pawn.
        /// </summary>
        public static bool disableReflection = false;

        // 内脏BodyPart缓存（按BodyDef缓存，避免每次重复GetNotMissingParts+parent检查）
        private static Dictionary<BodyDef, List<BodyPartRecord>> _internalPartsCache;

        /// <summary>
        /// Returning false skips vanilla TakeDamage and drops the hit; returning true lets it
        /// proceed with whatever amount dinfo now holds. The checks run in a fixed order and the
        /// first one that returns decides the hit, so a doom-marked pawn takes double damage with
        /// no Vajra, block or reflection check.
        /// </summary>
        public static bool Prefix(Thing __instance, ref DamageInfo dinfo)
        {
            try
            {
                // 尸体免疫攻击（仙人）
                Corpse corpseTarget = __instance as Corpse;
                if (corpseTarget != null)
                {
                    Pawn corpsePawn = corpseTarget.InnerPawn;
                    if (corpsePawn != null)
                    {
                        Hediff_QiBlood corpseQB = QiBloodSystem.GetQiBlood(corpsePawn);
                        // At realm order 5 and above the corpse takes nothing and any lost hit
                        // points are refilled, so damage cannot destroy it.
                        if (corpseQB?.realm != null && corpseQB.realm.order >= 5)
                        {
                            dinfo.SetAmount(0);
                            if (corpseTarget.HitPoints < corpseTarget.MaxHitPoints)
                                corpseTarget.HitPoints = corpseTarget.MaxHitPoints;
                            return false;
                        }
                    }
                }

                Pawn victim = __instance as Pawn;
                if (victim == null) return true;

                // WudaoPressure 为 DoT 间接伤害，不参与反射/减伤/罡气/刀罡等战斗效果
                DamageDef incomingDef = dinfo.Def;
                // Pressure damage passes through untouched, so the small tick from
                // ApplyPressureDebuff is never reduced, blocked or reflected.
                if (incomingDef?.defName == "WudaoPressureDamage") return true;

                // 寂灭·末狼印记：受到伤害 ×2
                Hediff doomMark = victim.health.hediffSet.GetFirstHediffOfDef(WudaoDoomsdayWolfDef);
                // The doubled hit returns at once, before every defensive passive and armour
                // piercing below.
                if (doomMark is Hediff_DoomsdayWolf)
                {
                    dinfo.SetAmount(dinfo.Amount * 2f);
                    return true;
                }

                Hediff_QiBlood victimQB = QiBloodSystem.GetQiBlood(victim);
                Pawn attacker = dinfo.Instigator as Pawn;

                // 金刚法相：无视 ≤N 点伤害
                if (victimQB?.realm != null && victimQB.realm.order >= 4 && !victimQB.disableVajra)
                {
                    int vjLv = (victimQB.passiveLevels.TryGetValue("Vajra", out int vjv) && vjv > 0) ? vjv : 0;
                    if (vjLv > 0)
                    {
                        // Hits up to 2 + 3 per level are dropped whole. At level 2 anything of 8
                        // or less is ignored, while 8.5 goes through in full.
                        float vjThreshold = 2 + vjLv * 3;
                        if (dinfo.Amount <= vjThreshold)
                        {
                            dinfo.SetAmount(0f);
                            return false;
                        }
                    }
                }

                // 刀意护体：10%概率格挡伤害
                if (victimQB?.realm != null && victimQB.realm.order >= 3 && !victimQB.disableBladeBlock)
                {
                    int bbLv = (victimQB.passiveLevels.TryGetValue("BladeBlock", out int bbv) && bbv > 0) ? bbv : 0;
                    if (bbLv > 0)
                    {
                        // The chance is 10% per level, so level 10 or more always succeeds. A
                        // successful roll blocks only if a blade aura is present and usable, and
                        // it spends the aura's charge; otherwise the hit proceeds.
                        if (Rand.Chance(bbLv * 0.10f))
                        {
                            Hediff_BladeAura bladeAura = victim.health.hediffSet.GetFirstHediffOfDef(Hediff_QiBlood._bladeAuraDef) as Hediff_BladeAura;
                            if (bladeAura != null && bladeAura.CanUse())
                            {
                                bladeAura.Consume();
                                dinfo.SetAmount(0f);
                                MoteMaker.ThrowText(victim.DrawPos, victim.Map, "罡气护体", Color.cyan, 1.2f);
                                return false;
                            }
                        }
                    }
                }

                // 剑芒穿甲：克制铠甲打击者
                if (attacker != null && attacker != victim)
                {
                    Hediff_QiBlood attackerQB = QiBloodSystem.GetQiBlood(attacker);
                    // Armour piercing is all or nothing: only a realm value of 1 or more makes the
                    // hit ignore armour.
                    if (attackerQB?.realm != null && attackerQB.realm.armorPenetration >= 1f)
                        dinfo.SetIgnoreArmor(true);
                }

                // 反射
                int rfLv = (victimQB?.realm != null && !victimQB.disableReflect &&
                            victimQB.passiveLevels.TryGetValue("Reflect", out int rfv) && rfv > 0) ? rfv : 0;
                // Reduction and reflection share one gate. Both need a Reflect level and positive
                // realm reduction, and both are off while this pawn is already reflecting or the
                // global switch is set.
                if (!reflectingPawns.Contains(victim) && !disableReflection && rfLv > 0 && victimQB.realm.damageReduction > 0f)
                {
                    float originalAmount = dinfo.Amount;
                    // Reduction is capped at 90%: 20 damage with 0.3 reduction becomes 14, and
                    // with 1.5 reduction it becomes 2.
                    dinfo.SetAmount(dinfo.Amount * (1f - System.Math.Min(0.9f, victimQB.realm.damageReduction)));

                    float reflectChance = rfLv * 0.08f;
                    // The chance is 8% per level. The attacker takes the pre-reduction amount,
                    // with the same def and armour penetration and the defender as instigator.
                    if (attacker != null && CanReflectTo(victimQB, attacker) && Rand.Chance(reflectChance))
                    {
                        reflectingPawns.Add(victim); // 先标记再反伤，防止死循环
                        attacker.TakeDamage(new DamageInfo(
                            dinfo.Def, originalAmount,
                            dinfo.ArmorPenetrationInt, -1f, victim));
                        reflectingPawns.Remove(victim); // 反伤完成后立即清理
                    }
                }

                return true;
            }
            catch (System.Exception ex)
            {
                Log.Error($"Wudao DamageModifier Prefix error: {ex}");
                // On error the hit still applies, keeping any changes already made to dinfo.
                return true;
            }
        }

        /// <summary>
        /// An attacker with no realm can always be reflected to; otherwise only a strictly lower
        /// order qualifies, so two realm pawns can never reflect at each other.
        /// </summary>
        private static bool CanReflectTo(Hediff_QiBlood defender, Pawn attacker)
        {
            Hediff_QiBlood attackerQB = QiBloodSystem.GetQiBlood(attacker);
            if (attackerQB?.realm == null) return true;
            return attackerQB.realm.order < defender.realm.order;
        }

        /// <summary>击飞：将目标弹开 distance 格，碰撞时双方受击</summary>
        private static void ApplyKnockback(Pawn pusher, Pawn target, int distance)
        {
            // Dead, downed or off-map targets are not moved.
            if (target == null || target.Dead || target.Downed) return;
            Map map = target.Map;
            if (map == null) return;

            IntVec3 pusherPos = pusher.Position;
            IntVec3 targetPos = target.Position;
            // 击飞方向：从施加者指向受害者（受击方被弹开）
            Vector3 direction = (targetPos - pusherPos).ToVector3().normalized;
            // The direction is rounded to one grid step, so a diagonal neighbour is pushed
            // diagonally. If that step comes out zero, as when both pawns share a cell, a random
            // adjacent direction is used.
            IntVec3 step = new IntVec3(Mathf.RoundToInt(direction.x), 0, Mathf.RoundToInt(direction.z));
            if (step == IntVec3.Zero) step = GenAdj.AdjacentCells.RandomElement();

            bool moved = false;
            IntVec3 stop = targetPos;
            // Walks outward one cell at a time up to the distance. It stops before the first cell
            // that is out of bounds, unwalkable, holds a pawn or holds a building, and the last
            // free cell becomes the landing spot.
            for (int d = 1; d <= distance; d++)
            {
                IntVec3 check = targetPos + step * d;
                if (!check.InBounds(map)) break;
                if (!check.Walkable(map)) break;
                if (check.GetFirstThing<Pawn>(map) != null) break;
                if (check.GetEdifice(map) != null) break;
                stop = check;
                moved = true;
            }

            // The flag is set as soon as any cell was free, so a partial slide counts as a move
            // rather than a collision.
            if (moved)
            {
                target.Position = stop;
            }
            else
            {
                // 碰撞：受击方双方受伤
                float collisionDamage = distance * 5f;
                // This branch runs only when even the first cell was blocked. The target and the
                // first thing in that cell each take 5 blunt damage per cell of distance, e.g. 10
                // for distance 2. These hits name the pusher as instigator, so they pass through
                // this TakeDamage patch again, where the knockback flag keeps them from pushing.
                target.TakeDamage(new DamageInfo(DamageDefOf.Blunt, collisionDamage, 0.3f, -1, pusher));
                IntVec3 collideCell = targetPos + step;
                if (collideCell.InBounds(map))
                {
                    Thing blocker = collideCell.GetFirstThing(map);
                    if (blocker != null && blocker != target)
                        blocker.TakeDamage(new DamageInfo(DamageDefOf.Blunt, collisionDamage, 0.3f, -1, pusher));
                }
                // Any mental state the target was in is cleared after the collision.
                target.mindState?.mentalStateHandler?.Reset();
                MoteMaker.ThrowText(target.DrawPos, map, "碰撞", ColorLibrary.Red, 1.5f);
            }
        }

        /// <summary>
        /// Runs after vanilla has applied the hit, only for pawn-on-pawn damage where both sides
        /// are alive and no prefix dropped the hit. Passive damage dealt with no instigator, such
        /// as pressure and scar impact, stops at the attacker check, so those effects cannot
        /// retrigger themselves.
        /// </summary>
        public static void Postfix(Thing __instance, DamageInfo dinfo, bool __runOriginal)
        {
            try
            {
                if (!__runOriginal) return; // 金刚/刀意挡下的攻击不触发任何效果
                Pawn victim = __instance as Pawn;
                if (victim == null) return;
                if (reflectingPawns.Contains(victim)) return; // 反射中，不累积历练、不触发被动

                Pawn attacker = dinfo.Instigator as Pawn;
                if (attacker == null || attacker == victim) return;
                if (attacker.Dead || victim.Dead) return;

                Hediff_QiBlood attackerQB = QiBloodSystem.GetQiBlood(attacker);
                // Only the attacker's cultivation data is needed from here on; the blade counter
                // reads the victim's separately.
                if (attackerQB == null) return;

                // 历练共鸣
                float expGain = dinfo.Amount * 0.1f;
                // Experience is a tenth of the damage, doubled against mechanoids: 30 damage gives
                // 3, or 6 on a mechanoid.
                if (victim.RaceProps?.IsMechanoid == true) expGain *= 2f;
                QiBloodSystem.ApplyCombatExp(attacker, expGain);

                // Pressure (压迫被动，realm >= 3 重天)
                int prLv = (attackerQB.passiveLevels.TryGetValue("Pressure", out int prv) && prv > 0) ? prv : 0;
                if (prLv > 0 && attackerQB.realm.order >= 3)
                    ApplyPressureDebuff(victim, prLv);

                // DarkJinScar (暗劲，realm >= 2 通天)
                int djLv = (attackerQB.passiveLevels.TryGetValue("DarkJin", out int djv) && djv > 0) ? djv : 0;
                if (djLv > 0 && attackerQB.realm.order >= 2)
                    ApplyDarkJinScarPassive(victim, dinfo.Amount, djLv);

                // Striker (穿刺，realm >= 2 通天)
                int stLv = (attackerQB.passiveLevels.TryGetValue("Striker", out int stv) && stv > 0) ? stv : 0;
                // Each extra hit re-enters TakeDamage with the attacker as instigator, so
                // experience, pressure, scars and knockback fire again for it. The flag only keeps
                // Striker itself from nesting.
                if (!_inStriker && stLv > 0 && attackerQB.realm.order >= 2)
                {
                    _inStriker = true;
                    try
                    {
                        // Parts are copied to a list and removed as they are picked, so each extra
                        // hit lands on a different outside part. With Striker 3 and two parts
                        // left, only two hits land.
                        List<BodyPartRecord> parts = victim.health.hediffSet.GetNotMissingParts(BodyPartHeight.Undefined, BodyPartDepth.Outside).ToList();

                        for (int i = 0; i < stLv && parts.Count > 0; i++)
                        {
                            BodyPartRecord target = parts.RandomElement();
                            parts.Remove(target);
                            // 用原始伤害类型和穿甲，GUARD 防嵌套（防止对新伤害再触发被动）
                            victim.TakeDamage(new DamageInfo(
                                dinfo.Def,
                                dinfo.Amount,
                                dinfo.ArmorPenetrationInt,
                                -1f, attacker, target));
                        }
                    }
                    finally
                    {
                        // Cleared in finally so an exception in an extra hit cannot leave Striker
                        // off permanently.
                        _inStriker = false;
                    }
                }

                // Knockback (击飞，realm >= 2 通天)
                int knLv = (attackerQB.passiveLevels.TryGetValue("Knockback", out int knv) && knv > 0) ? knv : 0;
                if (knLv > 0 && attackerQB.realm.order >= 2)
                {
                    // Knockback needs an unarmed hit from within two cells and has a 12% chance
                    // per level. Distance uses integer division, level / 3 + 1: levels 1 and 2
                    // push one cell, levels 3 to 5 push two.
                    if (dinfo.Weapon == null)
                    {
                        float knDist = attacker.Position.DistanceTo(victim.Position);
                        if (!_inKnockback && knDist <= 2f && Rand.Chance(knLv * 0.12f))
                        {
                            _inKnockback = true;
                            try { ApplyKnockback(attacker, victim, (knLv / 3) + 1); }
                            finally { _inKnockback = false; }
                        }
                    }
                }

                // GangQi (罡气，realm >= 5 飞升)
                int gqLv = (attackerQB.passiveLevels.TryGetValue("GangQi", out int gqv) && gqv > 0) ? gqv : 0;
                if (gqLv > 0 && attackerQB.realm.order >= 5 && dinfo.Weapon == null)
                {
                    float gqDist = attacker.Position.DistanceTo(victim.Position);
                    if (gqDist <= 2f)
                    {
                        // Fire is only attached on an unarmed hit within two cells from a realm
                        // order 5 attacker, and only to a victim that can burn and is not already
                        // burning.
                        if (FireUtility.CanEverAttachFire(victim) && !FireUtility.IsBurning(victim))
                        {
                            // The value goes straight to TryAttachFire as its fire size, with no
                            // separate roll: level 5 yields 0.10 + 0.20 = 0.30.
                            float fireSize = 0.10f + gqLv * 0.04f;
                            FireUtility.TryAttachFire(victim, fireSize, attacker);
                        }
                    }
                }

                // 刀意反击
                Hediff_QiBlood victimQB = QiBloodSystem.GetQiBlood(victim);
                // The counter is the defender's own passive, so it uses the victim's data. It
                // needs realm order 3 or higher, a 15% chance per level and a usable blade aura,
                // whose charge it spends.
                if (!_inBladeRetaliation && victimQB?.realm != null && victimQB.realm.order >= 3 && !victimQB.disableBladeAttack)
                {
                    int baLv = (victimQB.passiveLevels.TryGetValue("BladeAttack", out int bav) && bav > 0) ? bav : 0;
                    if (baLv > 0 && Rand.Chance(baLv * 0.15f))
                    {
                        Hediff_BladeAura bladeAura = victim.health.hediffSet.GetFirstHediffOfDef(Hediff_QiBlood._bladeAuraDef) as Hediff_BladeAura;
                        if (bladeAura != null && bladeAura.CanUse())
                        {
                            bladeAura.Consume();
                            // Counter damage depends only on the defender's realm, 5 + 3 × order,
                            // so order 4 deals 17. It has 0.5 armour penetration and falls back to
                            // Cut when the blade def is missing.
                            float bladeDmg = 5f + victimQB.realm.order * 3;
                            DamageDef bladeDef = WudaoBladeQiDef ?? DamageDefOf.Cut;
                            // The flag stops the postfix of this counter hit from countering back.
                            // It is cleared in finally even if the hit throws.
                            _inBladeRetaliation = true;
                            try { attacker.TakeDamage(new DamageInfo(bladeDef, bladeDmg, 0.5f, -1f, victim)); }
                            finally { _inBladeRetaliation = false; }
                            MoteMaker.ThrowText(attacker.DrawPos, victim.Map, "刀罡反击!", Color.cyan, 1.5f);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Errors are only logged; the hit itself has already been applied.
                Log.Error($"Wudao DamageModifier Postfix error: {ex}");
            }
        }

        // 压迫被动：对受击者造成少量压迫伤害
        private static void ApplyPressureDebuff(Pawn victim, int level)
        {
            // Deals 0.05 + 0.03 per level (level 2 gives 0.11) with no instigator, so the postfix
            // ignores it and the prefix lets it through by def name. Nothing happens while the
            // damage def is missing.
            if (victim?.health?.hediffSet == null) return;
            if (_wudaoPressureDmgDef == null)
                _wudaoPressureDmgDef = DefDatabase<DamageDef>.GetNamed("WudaoPressureDamage", false);
            if (_wudaoPressureDmgDef == null) return;
            float pressureDamage = 0.05f + level * 0.03f;
            victim.TakeDamage(new DamageInfo(_wudaoPressureDmgDef, pressureDamage, 0, -1, null));
        }

        // 暗劲被动：被击时向目标内脏挂载暗劲损伤
        private static void ApplyDarkJinScarPassive(Pawn victim, float damage, int level)
        {
            if (victim?.health?.hediffSet == null) return;
            HediffDef scarDef = WudaoInternalScarDef;
            if (scarDef == null) return;

            // 暗劲挂载量：受击伤害的 5% × 等级
            float scarSeverity = damage * 0.05f * level;
            // Severity is 5% of the hit per level, floored at 0.5. A 20-damage hit at level 2
            // gives 2.0; a 4-damage hit at level 1 gives 0.2, raised to 0.5.
            scarSeverity = Mathf.Max(0.5f, scarSeverity);

            // 内脏部位：按 BodyDef 缓存，避免每次重复遍历 hediffSet
            BodyDef body = victim.RaceProps?.body;
            if (body == null) return;
            if (_internalPartsCache == null) _internalPartsCache = new Dictionary<BodyDef, List<BodyPartRecord>>();
            // The list of inside parts that have a parent is built once per BodyDef from the body
            // itself, and each hit keeps only those the victim still has.
            if (!_internalPartsCache.TryGetValue(body, out List<BodyPartRecord> internalParts))
            {
                internalParts = new List<BodyPartRecord>();
                foreach (BodyPartRecord p in body.AllParts)
                    if (p.depth == BodyPartDepth.Inside && p.parent != null)
                        internalParts.Add(p);
                _internalPartsCache[body] = internalParts;
            }
            if (internalParts.Count == 0) return;

            // 选取若干内脏部位
            int internalLimit = 1 + (level / 2);
            // Works on a copy of the victim's present organs so removing picked parts leaves the
            // cache intact. 1 + level / 2 distinct organs are hit, e.g. three at level 4.
            List<BodyPartRecord> internalTargets = internalParts.Intersect(victim.health.hediffSet.GetNotMissingParts()).ToList();
            for (int i = 0; i < internalLimit && internalTargets.Count > 0; i++)
            {
                BodyPartRecord target = internalTargets.RandomElement();
                internalTargets.Remove(target);

                // 暗劲损伤框：重要内脏（心/脑）乘以 2-3 倍
                Hediff scar = HediffMaker.MakeHediff(scarDef, victim, target);
                float zoneMult = 1f;
                string partName = target.def.defName;
                // Organ multipliers apply on top of the base severity: a base of 2.0 becomes 6.0
                // on the brain and 4.0 on the heart.
                if (partName == "Heart") zoneMult = 2f;
                else if (partName == "Liver") zoneMult = 1.5f;
                else if (partName == "Lung" || partName == "Kidney") zoneMult = 1.2f;
                else if (partName == "Brain") zoneMult = 3f;
                scar.Severity = scarSeverity * zoneMult;
                var scarComp = scar.TryGetComp<HediffComp_GetsPermanent>();
                // Marked permanent when the def carries the permanence comp, so the scar does not
                // heal away.
                if (scarComp != null) scarComp.IsPermanent = true;
                victim.health.AddHediff(scar);
            }

            // 暗劲冲击：基于暗劲层数的间接损伤（不会再被此被动触发，安全）
            int scarCount = 0;
            // Impact counts every scar of this def on the pawn, older ones included, at 0.5 blunt
            // each, so five scars deal 2.5. No instigator is given, so the postfix returns before
            // this passive can fire again.
            foreach (Hediff h in victim.health.hediffSet.hediffs)
                if (h.def == scarDef) scarCount++;
            if (scarCount > 0)
                victim.TakeDamage(new DamageInfo(DamageDefOf.Blunt, scarCount * 0.5f, 0.1f, -1, null));

            // 冲击波震退：减速 + 短暂踉跄
            victim.stances?.stagger?.StaggerFor(30, 0.17f);
        }
    }
}
