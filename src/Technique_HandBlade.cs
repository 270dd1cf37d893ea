/*
 * Runs a blade-aura combo: the player picks a thing within range, it is struck, and then the
 * fighter keeps striking the nearest living pawn of another faction for as long as the blade aura
 * hediff reports it can be used. Execute only starts targeting. The chosen action waits until the
 * game is unpaused, then checks CanExecute again and calls DoAttack once per hit. Each DoAttack
 * spends aura, draws the slash, damages the target and splashes weaker damage onto pawns next to
 * it. Damage, range and cooldown scale with melee level and realm, and the cooldown starts once,
 * after the chain ends. The two static defs are looked up lazily and shared by every instance.
 */
using System.Linq;
using Verse;
using RimWorld;
using UnityEngine;

namespace Wudao
{
    /// <summary>
    /// 刀气 - 自动连击
    /// 大境界: 消耗 WudaoBladeAura 的「刀气」启动连击, 持续命中多目标, 密集斩击
    /// 无刀气 → 禁用
    /// </summary>
    public class Technique_HandBlade : TechniqueBase
    {
        /// <summary>
        /// Damage before multipliers is baseDamage plus damagePerLevel for each melee level.
        /// </summary>
        private float baseDamage = 8f;
        private float damagePerLevel = 1f;

        /// <summary>
        /// Both caches stay null until first use. If a def does not exist, every access looks it up
        /// again.
        /// </summary>
        private static Verse.HediffDef _bladeAuraDef;
        private static Verse.DamageDef _bladeQiDmgDef;

        public Technique_HandBlade(Pawn pawn, Hediff_QiBlood qiBlood) : base(pawn, qiBlood) { }

        public override string LabelKey => "Wudao.HandBladeLabel";
        public override string DescKey => "Wudao.HandBladeDesc";
        public override string IconPath => "UI/Commands/HandBlade";
        public override string FallbackIconPath => "UI/Commands/AttackMelee";

        private Hediff_BladeAura BladeAura
        {
            get
            {
                // GetNamed with false returns null for an absent def instead of raising an error,
                // so the technique simply reads as disabled.
                if (_bladeAuraDef == null) _bladeAuraDef = DefDatabase<HediffDef>.GetNamed("WudaoBladeAura", false);
                if (_bladeAuraDef == null) return null;
                return pawn.health.hediffSet.GetFirstHediffOfDef(_bladeAuraDef) as Hediff_BladeAura;
            }
        }

        public override bool CanExecute()
        {
            if (IsOnCooldown || pawn.Dead || pawn.Downed || !pawn.Drafted) return false;
            // The aura is checked here as well, so targeting cannot even begin without usable
            // aura.
            if (BladeAura == null || !BladeAura.CanUse()) return false;  // 无刀气 → 禁用
            return true;
        }

        protected override void ApplyDisableReasons(Command_Action cmd)
        {
            base.ApplyDisableReasons(cmd);
            // The base adds the cooldown reason. When not on cooldown, this adds the aura reason
            // and tells a missing aura hediff apart from an exhausted one.
            if (!IsOnCooldown && (BladeAura == null || !BladeAura.CanUse()))
                cmd.Disable(BladeAura == null ? "尚未凝练刀罡" : "刀罡不足");
        }

        public override float GetDamage()
        {
            // Example: melee level 10 gives 8 + 10 = 18. That is then scaled by the realm,
            // effective and technique multipliers, and doubled again for no-cooldown realms.
            float damage = baseDamage + GetMeleeLevel() * damagePerLevel;
            if (realm != null) damage *= realm.damageMultiplier;
            damage *= GetEffectiveDamageMultiplier();
            damage *= GetTechDamageMultiplier();
            if (realm != null && realm.noCooldown) damage *= 2f; // 无CD
            return damage;
        }
        public override float GetRange()
        {
            if (realm == null) return 5f;
            float r;
            switch (realm.order)
            {
                // Realm orders 3, 4, 5 and 6 give 5, 8, 14 and 30 cells; any other order gives 5.
                // The result is then scaled by the technique range multiplier.
                case 3: r = 5f; break; case 4: r = 8f; break; case 5: r = 14f; break; case 6: r = 30f; break;
                default: r = 5f; break;
            }
            return r * GetTechRangeMultiplier();
        }
        public override int GetCooldownTicks()
        {
            if (realm != null && realm.noCooldown) return 0;  // 无CD
            // The cooldown is 500 ticks minus 25 per melee level, floored at 60. Level 10 gives
            // 250; level 18 or higher gives 60.
            return Mathf.RoundToInt(Mathf.Max(60, 500 - (GetMeleeLevel() * 25)));
        }

        public override void Execute()
        {
            if (!CanExecute()) return;
            CancelBusyStance();

            // The range is captured once, so the target validator and the chain search use the
            // same value.
            float range = GetRange();
            var tp = new TargetingParameters
            {
                canTargetPawns = true, canTargetBuildings = true, canTargetLocations = false, canTargetSelf = false,
                validator = (TargetInfo t) => t.HasThing && t.Thing != pawn && pawn.Position.DistanceTo(t.Thing.Position) <= range
            };

            Find.Targeter.BeginTargeting(tp, delegate (LocalTargetInfo target)
            {
                GameComponent_DelayedActions.ExecuteWhenUnpaused(delegate ()
                {
                    // Time passes between picking a target and running this, so the fighter may
                    // have been undrafted or downed, or may have run out of aura.
                    if (!target.IsValid || !CanExecute()) return;
                    Thing primary = target.Thing;
                    if (primary == null) return;

                    // 第一击 (目标必命中)
                    DoAttack(primary);

                    // 连击: 每次消耗 1 刀气, 找最近的敌人继续斩
                    while (true)
                    {
                        // The aura is read again on each pass because every DoAttack consumed
                        // some.
                        var aura = BladeAura;
                        if (aura == null || !aura.CanUse()) break; // 刀气耗尽 → 连击结束
                        Pawn next = null;
                        // The search starts at the full range, so only pawns strictly closer than
                        // it qualify. Downed and factionless pawns count, and the primary target
                        // can be picked again if it still lives.
                        float bestD = range;
                        foreach (var p in pawn.Map.mapPawns.AllPawnsSpawned)
                        {
                            if (p == pawn || p.Dead || p.Faction == pawn.Faction) continue;
                            float d = pawn.Position.DistanceTo(p.Position);
                            if (d < bestD) { bestD = d; next = p; }
                        }
                        if (next == null) break; // 无更多目标 → 连击结束
                        DoAttack(next);
                    }

                    // The cooldown is applied once for the whole chain, not once per hit.
                    SetCooldown(GetCooldownTicks());
                });
            }, DrawRangeCircle, null, pawn);
        }

        private void DoAttack(Thing target)
        {
            // Aura is spent before the damage, so the first, guaranteed hit costs aura too. The
            // null-conditional tolerates a missing aura hediff.
            BladeAura?.Consume();
            float damage = GetDamage();
            Map map = pawn.Map;
            Vector3 origin = pawn.DrawPos;
            Vector3 endPos = target.DrawPos;
            Vector3 dir = (endPos - origin).normalized;
            float dist = (endPos - origin).magnitude;
            // A dust puff is thrown every 0.3 units along the line. Sparks appear when the
            // remainder of d divided by 0.9 is under 0.3, which is about every third step.
            for (float d = 0f; d < dist; d += 0.3f)
            {
                FleckMaker.ThrowDustPuff(origin + dir * d, map, 1f);
                if (d % 0.9f < 0.3f) FleckMaker.ThrowMicroSparks(origin + dir * d, map);
            }
            // Rotating dir by 90° in the XZ plane gives the sideways axis for two puffs placed 0.8
            // units to either side of the midpoint.
            Vector3 perp = new Vector3(-dir.z, 0, dir.x);
            Vector3 mid = origin + dir * dist * 0.5f;
            FleckMaker.ThrowDustPuff(mid + perp * 0.8f, map, 1.5f);
            FleckMaker.ThrowDustPuff(mid - perp * 0.8f, map, 1.5f);

            // The blade qi damage def is cached on first success. If that def is absent, Cut is
            // used, and because the fallback is not cached the lookup repeats on every hit.
            DamageDef qiDmg = _bladeQiDmgDef ?? (_bladeQiDmgDef = DefDatabase<DamageDef>.GetNamed("WudaoBladeQi", false)) ?? DamageDefOf.Cut;
            target.TakeDamage(new DamageInfo(qiDmg, damage, 0.5f, -1, pawn));

            MoteMaker.ThrowText(target.DrawPos, map, damage.ToString("F0"), Color.white);
            FleckMaker.Static(target.DrawPos, map, FleckDefOf.ShotFlash, 2f);
            FleckMaker.ThrowMicroSparks(target.DrawPos, map);

            // The list is copied because damage can kill pawns and change the spawned list while
            // it is being walked. Every pawn within 1.5 cells of the target takes 30% damage at
            // 0.3 penetration, allies included; only the attacker and the target are skipped.
            foreach (var nearby in map.mapPawns.AllPawnsSpawned.ToList())
            {
                if (nearby == pawn || nearby == target || nearby.Dead) continue;
                if (nearby.Position.DistanceTo(target.Position) <= 1.5f)
                    nearby.TakeDamage(new DamageInfo(qiDmg, damage * 0.3f, 0.3f, -1, pawn));
            }
        }
    }
}
