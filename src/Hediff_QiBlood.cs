/*
 * Tracks one pawn's martial progress as a health condition and keeps related conditions in step
 * with it. Hediff_QiBlood holds the pool, realm, experience, cooldowns and unlocked techniques,
 * and saves all of it through ExposeData. Every tick it updates its severity from
 * QiBloodCalculator and counts cooldowns down. On staggered per-pawn intervals it burns hostiles,
 * trains, and adds or removes companion conditions at realm.order thresholds 3, 4, 5 and 6.
 * AddQiBlood holds the pool at the effective cap, except that from order 6 it turns each full 100
 * of overflow into a revival charge. The other two classes only change the bracket label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace Wudao
{
    /// <summary>
    /// A condition that shows a fixed bracket label and saves nothing beyond the base state.
    /// </summary>
    public class Hediff_QiClone : HediffWithComps
    {
        public override string LabelInBrackets => "永续";
        public override void ExposeData()
        {
            base.ExposeData();
        }
    }

    // ==================== 无法无念Hediff ====================
    public class Hediff_WuFaWuNian : HediffWithComps
    {
        /// <summary>
        /// Returning null leaves the label without any bracket text.
        /// </summary>
        public override string LabelInBrackets => null;
    }

    // ==================== 武道气血Hediff ====================
    public class Hediff_QiBlood : HediffWithComps
    {
        /// <summary>
        /// The current pool. AddQiBlood keeps it at or below EffectiveQiBloodCap, except for the
        /// leftover overflow it allows from order 6.
        /// </summary>
        public float qiBlood = 0f;
        /// <summary>
        /// The current rank. When it is null, Tick does nothing and the cap properties return 0.
        /// </summary>
        public WudaoRealmDef realm;
        public float combatExp = 0f;
        public int trainingTicks = 0;
        /// <summary>
        /// Maps a technique key to its remaining ticks. Tick removes an entry once it reaches zero,
        /// so a missing key means the technique is ready.
        /// </summary>
        public Dictionary<string, int> techCooldowns = new Dictionary<string, int>();
        /// <summary>
        /// Grows by one for each full 100 of qi-blood overflow at order 6 or higher.
        /// SyncBloodAperture mirrors it as a condition's severity.
        /// </summary>
        public int revivalCharges = 0;
        public List<string> unlockedTechniques = new List<string>();
        public int corpseHealCounter = 0;
        public int deathCount = 0;
        public float techniquePowerMultiplier = 1f;
        public Dictionary<string, bool> techVisibilityOverrides = new Dictionary<string, bool>();
        public bool disableVajra = false;
        public bool disableReflect = false;
        public bool disableBladeAttack = false;
        public bool disableBladeBlock = false;
        public bool preferMeditation = false;
        public int drainRatioIndex = 1;
        public int refinedApertures = 0;
        public float boneTalent = 1f;
        public float comprehension = 1f;
        public Dictionary<string, int> passiveLevels = new Dictionary<string, int>();
        public Dictionary<string, int> techLevels = new Dictionary<string, int>();

        private static HediffDef _vajraDef;
        private static HediffDef _immovableDef;
        private static HediffDef _wfnDef;
        private static HediffDef _bloodApertureDef;
        private static HediffDef _statsDef;
        internal static HediffDef _bladeAuraDef;
        /// <summary>
        /// Each def is looked up lazily and cached. A null result is not cached, so the lookup runs
        /// again on the next access.
        /// </summary>
        private static HediffDef VajraDef => _vajraDef ?? (_vajraDef = DefDatabase<HediffDef>.GetNamed("WudaoVajraBody"));
        private static HediffDef ImmovableDef => _immovableDef ?? (_immovableDef = DefDatabase<HediffDef>.GetNamed("WudaoImmovable"));
        private static HediffDef WfnDef => _wfnDef ?? (_wfnDef = DefDatabase<HediffDef>.GetNamed("WudaoWuFaWuNian"));
        private static HediffDef BloodApertureDef => _bloodApertureDef ?? (_bloodApertureDef = DefDatabase<HediffDef>.GetNamed("WudaoBloodAperture"));
        private static HediffDef BladeAuraDef => _bladeAuraDef ?? (_bladeAuraDef = DefDatabase<HediffDef>.GetNamed("WudaoBladeAura"));
        private static HediffDef QiBloodStatsDef => _statsDef ?? (_statsDef = DefDatabase<HediffDef>.GetNamed("WudaoQiBloodStats"));

        /// <summary>
        /// Each refined aperture adds 0.1. For example, 3 apertures give a bonus of 0.3.
        /// </summary>
        public float RefinedBonus => refinedApertures * 0.1f;

        public int GetCooldown(string key)
        {
            // TryGetValue leaves val at 0 for a missing key, so unknown techniques read as having
            // no cooldown.
            techCooldowns.TryGetValue(key, out int val);
            return val;
        }
        public void SetCooldown(string key, int ticks) => techCooldowns[key] = ticks;
        public bool IsOnCooldown(string key) => GetCooldown(key) > 0;

        // 软性上限 = 境界气血上限
        public float SoftQiBloodCap => realm?.qiBloodCap ?? 0f;

        /// <summary>
        /// Comes from QiBloodCalculator and may differ from SoftQiBloodCap. AddQiBlood clamps
        /// against this value.
        /// </summary>
        public float EffectiveQiBloodCap => QiBloodCalculator.GetEffectiveCap(this);

        public float QiBloodPercent
        {
            get
            {
                float cap = EffectiveQiBloodCap;
                // A zero cap gives 0 instead of a division by zero.
                return cap > 0f ? qiBlood / cap : 0f;
            }
        }

        public override void Tick()
        {
            base.Tick();
            // Nothing runs without a realm or after death. That includes the cooldown countdown,
            // so cooldowns freeze while the pawn is dead.
            if (realm == null || pawn.Dead) return;

            // The severity is set every tick. SyncStatsHediff copies the same value to the stats
            // condition every 600 ticks.
            Severity = QiBloodCalculator.GetSeverity(this);

            if (techCooldowns != null && techCooldowns.Count > 0)
            {
                // The keys are copied first because changing or removing entries while enumerating
                // the dictionary itself would throw. For example, a cooldown of 3 is removed on
                // the third tick.
                var keys = new List<string>(techCooldowns.Keys);
                foreach (var key in keys)
                {
                    if (techCooldowns[key] > 0) techCooldowns[key]--;
                    if (techCooldowns[key] <= 0) techCooldowns.Remove(key);
                }
            }

            // The hash interval gives each pawn its own phase, so pawns do not all do this work on
            // the same tick.
            if (pawn.IsHashIntervalTick(300))
            {
                ApplyGangQiBurnAura();
            }

            if (pawn.IsHashIntervalTick(600))
            {
                ApplyPassiveTraining();
                // The batch flush is driven from here, so it happens at most once per 600-tick
                // pass of each pawn holding this condition.
                QiBloodSystem.FlushCombatExpBatches();
                
                var vajraHediff = pawn.health.hediffSet.GetFirstHediffOfDef(VajraDef);
                var immovableHediff = pawn.health.hediffSet.GetFirstHediffOfDef(ImmovableDef);

                // From order 6 both conditions are added if missing. Below order 6 they are
                // removed, so a realm drop takes them away on the next pass.
                if (realm.order >= 6)
                {
                    if (vajraHediff == null)
                        pawn.health.AddHediff(HediffMaker.MakeHediff(VajraDef, pawn));
                    if (immovableHediff == null)
                        pawn.health.AddHediff(HediffMaker.MakeHediff(ImmovableDef, pawn));
                }
                else
                {
                    if (vajraHediff != null) pawn.health.RemoveHediff(vajraHediff);
                    if (immovableHediff != null) pawn.health.RemoveHediff(immovableHediff);
                }

                var wfnHediff = pawn.health.hediffSet.GetFirstHediffOfDef(WfnDef);
                // The same add-or-remove rule applies with a threshold of 4. ApplyPassiveTraining
                // treats this condition as permission to train without idling.
                if (realm.order >= 4)
                {
                    if (wfnHediff == null)
                        pawn.health.AddHediff(HediffMaker.MakeHediff(WfnDef, pawn));
                }
                else
                {
                    if (wfnHediff != null) pawn.health.RemoveHediff(wfnHediff);
                }

                // This key is stripped on every pass, even if the realm's list below would add it
                // back.
                unlockedTechniques.Remove("DarkJinStrike");

                // Techniques are added from the realm's list without duplicates. Techniques not in
                // that list are kept.
                if (realm?.unlockedTechniques != null)
                {
                    foreach (var tech in realm.unlockedTechniques)
                        if (!unlockedTechniques.Contains(tech))
                            unlockedTechniques.Add(tech);
                }

                SyncBloodAperture();
                SyncBladeAura();
                SyncStatsHediff();

                // Because 600 divides 3000, this check is true only on every fifth pass of the
                // enclosing 600 block, which is once per 3000 ticks.
                if (pawn.IsHashIntervalTick(3000) && realm.order >= 6)
                    RemoveAgeDiseases();

                // 7200 is 12 × 600, so this block runs once per 7200 ticks. EnsureDataIntegrity
                // runs first so the healing steps see valid collections.
                if (pawn.IsHashIntervalTick(7200))
                {
                    EnsureDataIntegrity();
                    if (realm.immuneToDisease) RemoveDiseases();
                    if (realm.order >= 4) HealChronicConditions();
                    if (realm.canRegenerateLimbs) RegenerateLimbs();
                    // Any positive noEatDays refills food to full on each run, to the realm-raised
                    // maximum. The day count itself is not used here.
                    if (realm.noEatDays > 0 && pawn.needs?.food != null)
                        pawn.needs.food.CurLevel = pawn.needs.food.MaxLevel;
                }
            }
        }

        /// <summary>
        /// Adds 500 training every 600 ticks from order 2. The pawn must either have the condition
        /// granted at order 4 or have no job or an idle mind state.
        /// </summary>
        private void ApplyPassiveTraining()
        {
            if (realm == null || realm.order < 2) return;
            bool hasWfn = pawn.health.hediffSet.GetFirstHediffOfDef(WfnDef) != null;
            // 冥想：仅数值统计，不说话、不可见
            bool isMeditating = pawn.CurJob == null || pawn.mindState?.IsIdle == true;
            if (!hasWfn && !isMeditating) return;
            QiBloodSystem.ApplyTraining(pawn, 500);
        }

        private void SyncBloodAperture()
        {
            var existing = pawn.health.hediffSet.GetFirstHediffOfDef(BloodApertureDef);
            // The condition exists only at order 6 or higher with at least one charge. Its
            // severity equals the charge count, so 3 charges give severity 3.
            if (realm != null && realm.order >= 6 && revivalCharges > 0)
            {
                if (existing == null)
                {
                    var h = HediffMaker.MakeHediff(BloodApertureDef, pawn);
                    h.Severity = revivalCharges;
                    pawn.health.AddHediff(h);
                }
                else
                {
                    existing.Severity = revivalCharges;
                }
            }
            else
            {
                if (existing != null) pawn.health.RemoveHediff(existing);
            }
        }

        private void RemoveAgeDiseases()
        {
            // Matched by exact defName. The loop runs backwards so removing an entry does not skip
            // the one after it.
            var ageDiseases = new[] { "Dementia", "Cataract", "HearingLoss",
                                      "HeartArteryBlockage", "Frail", "BadBack",
                                      "Blindness", "Deafness" };
            for (int i = pawn.health.hediffSet.hediffs.Count - 1; i >= 0; i--)
            {
                var h = pawn.health.hediffSet.hediffs[i];
                if (Array.IndexOf(ageDiseases, h.def.defName) >= 0)
                    pawn.health.RemoveHediff(h);
            }
        }

        private void SyncBladeAura()
        {
            var existing = pawn.health.hediffSet.GetFirstHediffOfDef(BladeAuraDef);
            // Requires the "HandBlade" technique and order 3 or higher. Max charges are refreshed
            // from the current order on every pass, not only when the aura is created.
            bool shouldHave = unlockedTechniques.Contains("HandBlade") && realm != null && realm.order >= 3;
            if (shouldHave)
            {
                if (existing == null)
                {
                    // The cast assumes BladeAuraDef produces a Hediff_BladeAura. The else branch
                    // below checks the type instead.
                    var aura = (Hediff_BladeAura)HediffMaker.MakeHediff(BladeAuraDef, pawn);
                    aura.RefreshMaxCharges(realm.order);
                    pawn.health.AddHediff(aura);
                }
                else if (existing is Hediff_BladeAura aura)
                {
                    aura.RefreshMaxCharges(realm.order);
                }
            }
            else
            {
                if (existing != null) pawn.health.RemoveHediff(existing);
            }
        }

        private void ApplyGangQiBurnAura()
        {
            // A missing or non-positive "GangQi" level gives 0, and then the aura does nothing.
            int level = passiveLevels.TryGetValue("GangQi", out int temp) && temp > 0 ? temp : 0;
            if (level <= 0 || realm.order < 5) return;
            if (pawn.Map == null || pawn.Faction == null) return;

            // Both values grow with the level. For example, level 2 gives burn severity 20 within
            // a radius of 4 cells.
            float damage = level * 10f;
            int radius = 2 + level;

            var burnDef = RimWorld.DamageDefOf.Burn.hediff;
            if (burnDef == null) return;

            // The spawned list is copied so that changes to it during the loop cannot break the
            // enumeration.
            foreach (var enemy in pawn.Map.mapPawns.AllPawnsSpawned.ToList())
            {
                if (enemy == pawn || enemy.Dead) continue;
                // Only pawns whose faction is hostile to this pawn's faction are burned.
                // Factionless pawns are skipped.
                if (enemy.Faction == null || !pawn.Faction.HostileTo(enemy.Faction)) continue;
                if (pawn.Position.DistanceTo(enemy.Position) > radius) continue;
                if (enemy.health?.hediffSet == null) continue;

                // Each enemy in range gets one burn on a random outer body part that is not
                // missing, every 300 ticks.
                var part = enemy.health.hediffSet.GetNotMissingParts(BodyPartHeight.Undefined, BodyPartDepth.Outside)
                    .RandomElement();
                if (part != null)
                {
                    var burn = HediffMaker.MakeHediff(burnDef, enemy, part);
                    burn.Severity = damage;
                    enemy.health.AddHediff(burn);
                }
            }
        }

        private void EnsureDataIntegrity()
        {
            if (techCooldowns == null) techCooldowns = new Dictionary<string, int>();
            if (passiveLevels == null) passiveLevels = new Dictionary<string, int>();
            if (techLevels == null) techLevels = new Dictionary<string, int>();
            if (techVisibilityOverrides == null) techVisibilityOverrides = new Dictionary<string, bool>();
            // Talents are floored at 0.1 so anything that scales by them cannot drop to zero or
            // below.
            if (boneTalent < 0.1f) boneTalent = 0.1f;
            if (comprehension < 0.1f) comprehension = 0.1f;
        }

        private void SyncStatsHediff()
        {
            if (QiBloodStatsDef == null) return;
            var existing = pawn.health.hediffSet.GetFirstHediffOfDef(QiBloodStatsDef);
            if (realm != null)
            {
                // The same severity that Tick gives this condition is copied to a separate stats
                // condition.
                float target = QiBloodCalculator.GetSeverity(this);
                if (existing == null)
                {
                    var h = HediffMaker.MakeHediff(QiBloodStatsDef, pawn);
                    h.Severity = target;
                    pawn.health.AddHediff(h);
                }
                else
                {
                    existing.Severity = target;
                }
            }
            else if (existing != null)
            {
                pawn.health.RemoveHediff(existing);
            }
        }

        public void HealCorpseAndResurrect()
        {
            // Acts only at order 6 or higher and only when no revival charges are left.
            if (realm == null || realm.order < 6 || revivalCharges > 0) return;

            var corpse = pawn.Corpse;
            if (corpse == null || corpse.Destroyed) return;
            if (pawn?.health?.hediffSet == null) return;

            // Each call makes one repair. It fully heals the most severe non-permanent injury, or,
            // if there is none, restores one missing part. For example, 3 injuries and 1 missing
            // part take four calls to repair, and the fifth call resurrects.
            var hediffs = pawn.health.hediffSet.hediffs;
            Hediff_Injury bestInjury = null;
            for (int i = 0; i < hediffs.Count; i++)
            {
                if (hediffs[i] is Hediff_Injury inj && !inj.IsPermanent() && inj.Severity > 0f)
                {
                    if (bestInjury == null || inj.Severity > bestInjury.Severity)
                        bestInjury = inj;
                }
            }

            var missingParts = pawn.health.hediffSet.GetMissingPartsCommonAncestors()
                .Where(mp => mp?.Part != null).ToList();

            bool hasMissing = missingParts.Any();
            if (bestInjury != null)
            {
                bestInjury.Heal(bestInjury.Severity);
            }
            else if (hasMissing)
            {
                var firstMissing = missingParts.FirstOrDefault();
                if (firstMissing?.Part != null)
                    pawn.health.RestorePart(firstMissing.Part, null, true);
            }

            if (corpse.Map != null)
            {
                // Visual effect errors are swallowed so they cannot stop the repair.
                try { FleckMaker.ThrowSmoke(corpse.DrawPos, corpse.Map, 1f); } catch (Exception) { }
            }

            // Resurrection happens only on a call that found nothing to repair and only while the
            // corpse is on a map. Any exception during it is swallowed.
            if (bestInjury == null && !hasMissing && corpse.Map != null)
            {
                try
                {
                    ResurrectionUtility.TryResurrect(pawn, new ResurrectionParams());
                    FleckMaker.ThrowSmoke(pawn.DrawPos, corpse.Map, 3f);
                    MoteMaker.ThrowText(pawn.DrawPos, corpse.Map, "见神不坏!", UnityEngine.Color.cyan, 2f);
                    Messages.Message($"{pawn.LabelShort} 打破虚空见神不坏，肉身自行修复，原地复活！",
                        pawn, MessageTypeDefOf.PositiveEvent);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Naturally healing injuries get the full amount. From order 4, permanent injuries get 20%
        /// of it, so 10 heals a scar by 2.
        /// </summary>
        private void HealInjuries(float amount)
        {
            var hediffs = new List<Hediff>(pawn.health.hediffSet.hediffs);
            foreach (var hediff in hediffs)
            {
                if (hediff is Hediff_Injury injury)
                {
                    if (injury.CanHealNaturally())
                        injury.Heal(amount);
                    else if (realm.order >= 4 && injury.IsPermanent())
                        injury.Heal(amount * 0.2f);
                }
            }
        }

        private void RemoveDiseases()
        {
            // Matches are collected first, then removed, because removing from the list while
            // enumerating it would throw. Permanent diseases are removed only from order 4.
            var toRemove = new List<Hediff>();
            foreach (var hediff in pawn.health.hediffSet.hediffs)
            {
                if (hediff.def.makesSickThought)
                {
                    if (!hediff.IsPermanent() || realm.order >= 4)
                        toRemove.Add(hediff);
                }
            }
            foreach (var h in toRemove)
                pawn.health.RemoveHediff(h);
        }

        private void HealChronicConditions()
        {
            var hediffs = new List<Hediff>(pawn.health.hediffSet.hediffs);
            foreach (var hediff in hediffs)
            {
                // Only permanent conditions that are not injuries or missing parts shrink. At
                // 0.002 per 7200-tick run, severity 0.5 takes 250 runs to clear.
                if (hediff is Hediff_Injury || hediff is Hediff_MissingPart) continue;
                if (!hediff.IsPermanent()) continue;
                hediff.Severity -= 0.002f;
                if (hediff.Severity <= 0f)
                    pawn.health.RemoveHediff(hediff);
            }
        }

        private void RegenerateLimbs()
        {
            var missingParts = pawn.health.hediffSet.GetMissingPartsCommonAncestors()
                .Where(mp => mp?.Part?.def != null).ToList();
            if (missingParts.Count == 0) return;

            // From order 6 one missing part is fully restored per run. Below that, each qualifying
            // part loses 1% of its severity. Fresh parts are skipped unless they carry the
            // MovingLimbCore tag.
            if (realm.order >= 6)
            {
                pawn.health.RestorePart(missingParts[0].Part, null, true);
            }
            else
            {
                foreach (var hediff in missingParts)
                {
                    if (hediff.IsFresh && !hediff.Part.def.tags.Contains(BodyPartTagDefOf.MovingLimbCore))
                        continue;
                    hediff.Heal(hediff.Severity * 0.01f);
                }
            }
        }

        public bool CanBreakthrough
        {
            get
            {
                if (realm == null) return false;
                var next = GetNextRealm();
                if (next == null) return false;
                // Needs a next realm, a full soft cap and five times the cap in combat experience.
                // For example, a cap of 1000 needs qiBlood ≥ 1000 and combatExp ≥ 5000.
                return qiBlood >= SoftQiBloodCap && combatExp >= realm.qiBloodCap * 5f;
            }
        }

        public WudaoRealmDef GetNextRealm()
        {
            // Dereferences realm, so callers must check it for null first, as CanBreakthrough
            // does.
            return RealmProgression.GetRealmByOrder(realm.order + 1);
        }

        public override string LabelInBrackets => realm?.label ?? base.LabelInBrackets;
        public override string Description => base.Description;

        public IEnumerable<PawnCapacityModifier> GetDynamicCapMods()
        {
            // Yields nothing below order 6. Otherwise it yields nine capacity offsets of +1.0
            // each.
            if (realm == null || realm.order < 6) yield break;
            yield return new PawnCapacityModifier { capacity = PawnCapacityDefOf.Consciousness, offset = 1.0f };
            yield return new PawnCapacityModifier { capacity = PawnCapacityDefOf.Moving, offset = 1.0f };
            yield return new PawnCapacityModifier { capacity = PawnCapacityDefOf.Manipulation, offset = 1.0f };
            yield return new PawnCapacityModifier { capacity = PawnCapacityDefOf.Talking, offset = 1.0f };
            yield return new PawnCapacityModifier { capacity = PawnCapacityDefOf.Sight, offset = 1.0f };
            yield return new PawnCapacityModifier { capacity = PawnCapacityDefOf.Hearing, offset = 1.0f };
            yield return new PawnCapacityModifier { capacity = PawnCapacityDefOf.Breathing, offset = 1.0f };
            yield return new PawnCapacityModifier { capacity = PawnCapacityDefOf.BloodFiltration, offset = 1.0f };
            yield return new PawnCapacityModifier { capacity = PawnCapacityDefOf.BloodPumping, offset = 1.0f };
        }

        public void AddQiBlood(float amount)
        {
            if (realm == null) return;
            // The cap is read before adding. Below order 6 the result is clamped to it, and only
            // the upper end is clamped.
            float hardCap = EffectiveQiBloodCap;
            qiBlood += amount;

            // From order 6 each full 100 of overflow becomes a revival charge and a refined
            // aperture, and the remainder stays above the cap. For example, cap 1000, pool 950 and
            // an add of 380 give 1330 and an overflow of 330. That adds 3 charges and leaves 1030.
            // An overflow under 100 is left unclamped.
            if (realm.order >= 6 && qiBlood > hardCap)
            {
                float overflow = qiBlood - hardCap;
                int gained = (int)(overflow / 100f);
                if (gained > 0)
                {
                    revivalCharges += gained;
                    refinedApertures += gained;
                    qiBlood = hardCap + overflow % 100f;
                }
            }
            else
            {
                qiBlood = Math.Min(qiBlood, hardCap);
            }
        }

        public override void ExposeData()
        {
            base.ExposeData();
            // Combat experience still waiting in the batch is added before anything is written.
            if (Scribe.mode == LoadSaveMode.Saving) QiBloodSystem.FlushCombatExpBatches();
            Scribe_Values.Look(ref qiBlood, "qiBlood", 0f);
            Scribe_Defs.Look(ref realm, "realm");
            Scribe_Values.Look(ref combatExp, "combatExp", 0f);
            Scribe_Values.Look(ref trainingTicks, "trainingTicks", 0);
            Scribe_Collections.Look(ref techCooldowns, "techCooldowns", LookMode.Value, LookMode.Value);
            // A save that lacks this key can leave the collection null after loading, so it is
            // recreated immediately.
            if (techCooldowns == null) techCooldowns = new Dictionary<string, int>();
            Scribe_Collections.Look(ref unlockedTechniques, "unlockedTechniques", LookMode.Value);
            if (unlockedTechniques == null) unlockedTechniques = new List<string>();
            Scribe_Values.Look(ref revivalCharges, "revivalCharges", 0);
            Scribe_Values.Look(ref corpseHealCounter, "corpseHealCounter", 0);
            Scribe_Values.Look(ref deathCount, "deathCount", 0);
            Scribe_Values.Look(ref techniquePowerMultiplier, "techniquePowerMultiplier", 1f);
            Scribe_Collections.Look(ref techVisibilityOverrides, "techVisibilityOverrides", LookMode.Value, LookMode.Value);
            Scribe_Values.Look(ref disableVajra, "disableVajra", false);
            Scribe_Values.Look(ref disableReflect, "disableReflect", false);
            Scribe_Values.Look(ref disableBladeAttack, "disableBladeAttack", false);
            Scribe_Values.Look(ref disableBladeBlock, "disableBladeBlock", false);
            Scribe_Values.Look(ref refinedApertures, "refinedApertures", 0);
            Scribe_Values.Look(ref boneTalent, "boneTalent", 1f);
            Scribe_Values.Look(ref comprehension, "comprehension", 1f);
            Scribe_Values.Look(ref preferMeditation, "preferMeditation", false);
            Scribe_Values.Look(ref drainRatioIndex, "drainRatioIndex", 1);
            Scribe_Collections.Look(ref passiveLevels, "passiveLevels", LookMode.Value, LookMode.Value);
            Scribe_Collections.Look(ref techLevels, "techLevels", LookMode.Value, LookMode.Value);
            if (passiveLevels == null) passiveLevels = new Dictionary<string, int>();
            if (techLevels == null) techLevels = new Dictionary<string, int>();
        }

        public bool IsTechniqueVisible(string techName)
        {
            // A per-pawn override takes precedence. Without one, the global mod setting decides.
            if (techVisibilityOverrides != null && techVisibilityOverrides.TryGetValue(techName, out bool val))
                return val;
            return WudaoMod.Settings.IsTechniqueVisible(techName);
        }
    }
}
