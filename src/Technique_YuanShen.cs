/*
 * Summons spirit doubles. A drafted caster of realm order 4 or more spawns a newly generated
 * colonist of its own faction, named after the caster, which receives the spirit hediff with a
 * timed duration and a copy of the caster's cultivation data. Active doubles are counted by
 * scanning the map, which caps how many may exist, and the spawn runs once the game is unpaused.
 * The spirit hediff def is looked up lazily and cached in a static field shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;
using Verse.AI.Group;
using UnityEngine;

namespace Wudao
{
    public class Technique_YuanShen : TechniqueBase
    {
        private static HediffDef _yuanShenDef;
        /// <summary>
        /// These are ordinal prefixes indexed by the number of doubles already active, so the first
        /// double gets the empty entry.
        /// </summary>
        private static readonly string[] Prefixes = { "", "第二", "第三", "第四", "第五", "第六", "第七" };

        public override string LabelKey { get { return "Wudao.YuanShenLabel"; } }
        public override string DescKey { get { return "Wudao.YuanShenDesc"; } }
        public override string IconPath { get { return "UI/Commands/QiClone"; } }
        public override string FallbackIconPath { get { return "UI/Commands/AttackMelee"; } }

        public Technique_YuanShen(Pawn pawn, Hediff_QiBlood qiBlood) : base(pawn, qiBlood) { }

        public override bool CanExecute()
        {
            if (_yuanShenDef == null) _yuanShenDef = DefDatabase<HediffDef>.GetNamed("WudaoYuanShen", false);
            // A pawn carrying the spirit hediff is itself a double, so doubles cannot summon
            // further doubles.
            if (pawn.health.hediffSet.HasHediff(_yuanShenDef)) return false; // 已是元神则不可用
            if (!pawn.Drafted) return false;

            int level = qiBlood.techLevels.TryGetValue("YuanShen", out int l) ? l : 0;
            // Technique level 0–4 allows one double, 5–9 allows two, 10–14 allows three, and so
            // on.
            int maxSpirits = 1 + level / 5; // 初始1个，每5层增加1个

            int activeSpirits = CountActiveSpirits();
            return !IsOnCooldown && !pawn.Dead && !pawn.Downed && activeSpirits < maxSpirits && realm != null && realm.order >= 4;
        }

        private int CountActiveSpirits()
        {
            int count = 0;
            if (_yuanShenDef == null) _yuanShenDef = DefDatabase<HediffDef>.GetNamed("WudaoYuanShen", false);
            if (_yuanShenDef == null) return 0;
            foreach (var p in pawn.Map.mapPawns.AllPawnsSpawned)
            {
                // A pawn counts as a double when it is spawned on this map, shares the caster's
                // faction, has the spirit hediff, and has a single name containing the caster's
                // short label, which matches how Execute names doubles.
                if (p.Faction == pawn.Faction && p.health.hediffSet.HasHediff(_yuanShenDef) && p.Name is NameSingle nm && nm.Name.Contains(pawn.LabelShort))
                    count++;
            }
            return count;
        }

        public override float GetDamage() => 0;
        public override float GetRange() => 5f;
        public override int GetCooldownTicks() => 0; // 元神无冷却

        private static void CopyAppearance(Pawn from, Pawn to)
        {
            if (from.story != null && to.story != null)
            {
                to.story.bodyType = from.story.bodyType;
                to.story.headType = from.story.headType;
                to.story.hairDef = from.story.hairDef;
            }
            if (from.genes != null && to.genes != null && from.genes.Xenotype != null)
                to.genes.SetXenotype(from.genes.Xenotype);
        }

        public override void Execute()
        {
            if (!CanExecute()) return;
            GameComponent_DelayedActions.ExecuteWhenUnpaused(() =>
            {
                // Checked again, so presses queued while paused stop at the double cap.
                if (!CanExecute()) return;
                CancelBusyStance();

                // 生成元神分身
                IntVec3 spawnPos = CellFinder.RandomClosewalkCellNear(pawn.Position, pawn.Map, 3);
                int activeCount = CountActiveSpirits();
                // Past the end of the table, with seven or more doubles active, the prefix is
                // formatted from the count plus one.
                string prefix = activeCount < Prefixes.Length ? Prefixes[activeCount] : $"第{activeCount + 1}";
                Pawn spirit;
                using (SpawnGuard.AllowScope())
                {
                    spirit = PawnGenerator.GeneratePawn(PawnKindDefOf.Colonist, pawn.Faction);
                }
                // The name embeds the caster's short label so CountActiveSpirits can find this
                // double later.
                spirit.Name = new NameSingle(pawn.LabelShort + prefix + "元神", false);
                spirit.Position = spawnPos;
                GenSpawn.Spawn(spirit, spawnPos, pawn.Map);
                CopyAppearance(pawn, spirit);

                // 元神持续时间
                int level = qiBlood.techLevels.TryGetValue("YuanShen", out int lv) ? lv : 0;
                // The double lasts 3600 ticks plus 1800 per technique level, so level 2 gives 7200
                // ticks. This value is written into the hediff comp below when that comp exists.
                int duration = 3600 + level * 1800;

                // 添加元神 Hediff
                var yuanShenDef = DefDatabase<HediffDef>.GetNamed("WudaoYuanShen", false);
                if (yuanShenDef != null)
                {
                    var h = HediffMaker.MakeHediff(yuanShenDef, spirit);
                    spirit.health.AddHediff(h);
                    var comp = h.TryGetComp<HediffComp_YuanShen>();
                    if (comp != null) comp.ticksRemaining = duration;
                }

                // 复制功法境界到元神
                var spiritQi = QiBloodSystem.GetQiBlood(spirit);
                if (spiritQi == null)
                {
                    var qiBloodDef = DefDatabase<HediffDef>.GetNamed("WudaoQiBlood", false);
                    if (qiBloodDef != null)
                    {
                        spiritQi = (Hediff_QiBlood)HediffMaker.MakeHediff(qiBloodDef, spirit);
                        spirit.health.AddHediff(spiritQi);
                    }
                }
                if (spiritQi != null)
                {
                    spiritQi.realm = realm;
                    spiritQi.qiBlood = qiBlood.qiBlood * 0.5f;
                    // The realm reference is shared, but the collections are copied into new
                    // instances, so changes on the double leave the caster's lists and
                    // dictionaries untouched. The double's stored qi blood starts at half of the
                    // caster's.
                    spiritQi.unlockedTechniques = new List<string>(qiBlood.unlockedTechniques);
                    spiritQi.techLevels = new Dictionary<string, int>(qiBlood.techLevels);
                    spiritQi.passiveLevels = new Dictionary<string, int>(qiBlood.passiveLevels);
                    spiritQi.techVisibilityOverrides = new Dictionary<string, bool>(qiBlood.techVisibilityOverrides);
                    spiritQi.techniquePowerMultiplier = qiBlood.techniquePowerMultiplier;
                }

                spirit.drafter.Drafted = true;

                FleckMaker.ThrowDustPuff(spawnPos.ToVector3Shifted(), pawn.Map, 3f);
                MoteMaker.ThrowText(spawnPos.ToVector3Shifted(), pawn.Map, prefix + "元神出窍!", UnityEngine.Color.cyan, 2f);

                // The caster is stunned for 60 ticks after each summon. Because the cooldown stays
                // zero, repeat use is bounded by the active-double cap rather than by time.
                pawn.stances.stunner.StunFor(60, pawn, true, true); // 施放者短暂眩晕
                SetCooldown(GetCooldownTicks());
            });
        }

    }
}
