// Stand-in of the game (RimWorld/Verse) for running the mod here: hediffs, health, capacities, damage and stats.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using UnityEngine;

namespace Verse
{
    /// <summary>
    /// Imitates the game's health model, in which hediffs, some carrying comps, are made by
    /// HediffMaker and held in a per-pawn HediffSet. Pawn_HealthTracker adds, merges, ticks,
    /// removes and restores those hediffs, and after each change it re-derives the pawn's downed or
    /// dead state. Capacity levels are averaged from the health of body parts whose tags match the
    /// capacity, then shifted by stage offsets. Damage workers turn hits into injuries, and into
    /// missing parts once a part's health reaches zero. Stat values start from a base value, add
    /// hediff stage offsets, multiply by stage factors and are clamped.
    /// </summary>
    public class Hediff : IExposable
    {
        public HediffDef def;
        public Pawn pawn;
        public int ageTicks;
        protected float severityInt;
        private BodyPartRecord part;
        private int partIndex = -1;

        public BodyPartRecord Part { get => part; set => part = value; }
        public virtual float Severity
        {
            get => severityInt;
            set => severityInt = Mathf.Clamp(value, def.minSeverity, def.maxSeverity);
        }
        public virtual bool ShouldRemove => Severity <= 0f;
        /// <summary>
        /// Always true in this stub, unlike the game's Hediff, whose Visible depends on the
        /// hediff's visible flag and on whether its current stage becomes visible.
        /// </summary>
        public virtual bool Visible => true;
        public virtual string LabelBase => def.label ?? def.defName;
        public virtual string LabelInBrackets => CurStage?.label;
        public string Label => LabelBase + (string.IsNullOrEmpty(LabelInBrackets) ? "" : " (" + LabelInBrackets + ")");
        public virtual string Description => def.description;
        public virtual float PainOffset => CurStage?.painOffset ?? 0f;

        public virtual HediffStage CurStage
        {
            get
            {
                if (def.stages == null || def.stages.Count == 0) return null;
                return def.stages.LastOrDefault(s => s.minSeverity <= Severity) ?? def.stages[0];
            }
        }

        public virtual void PostMake() => Severity = def.initialSeverity;
        public virtual void Tick() => ageTicks++;
        public virtual void PostTick() { }
        public virtual void PostAdd(DamageInfo? dinfo) { }
        public virtual void PostRemoved() { }
        public virtual void Notify_PawnKilled() { }
        public virtual IEnumerable<Gizmo> GetGizmos() { yield break; }
        public virtual void Heal(float amount) { if (amount > 0f) Severity -= amount; }
        public override string ToString() => Label + " " + Severity.ToString("F2");

        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref ageTicks, "ageTicks");
            Scribe_Values.Look(ref severityInt, "severity");
            if (Scribe.mode == LoadSaveMode.Saving) partIndex = part?.Index ?? -1;
            Scribe_Values.Look(ref partIndex, "partIndex", -1);
        }

        internal void ResolvePart(Pawn owner)
        {
            pawn = owner;
            if (partIndex >= 0) part = owner.RaceProps.body.AllParts[partIndex];
        }
    }

    public class HediffWithComps : Hediff
    {
        public List<HediffComp> comps = new List<HediffComp>();

        public override void PostMake()
        {
            base.PostMake();
            InitializeComps();
        }

        private void InitializeComps()
        {
            comps.Clear();
            if (def.comps == null) return;
            foreach (var props in def.comps)
            {
                var comp = (HediffComp)Activator.CreateInstance(props.compClass);
                comp.parent = this;
                comp.props = props;
                comps.Add(comp);
            }
        }

        public override void PostTick()
        {
            float severityAdjustment = 0f;
            foreach (var comp in comps.ToList()) comp.CompPostTick(ref severityAdjustment);
            if (severityAdjustment != 0f) Severity += severityAdjustment;
        }

        public override void PostAdd(DamageInfo? dinfo) { foreach (var comp in comps) comp.CompPostPostAdd(dinfo); }
        public override void PostRemoved() { foreach (var comp in comps) comp.CompPostPostRemoved(); }
        public override void Notify_PawnKilled() { foreach (var comp in comps.ToList()) comp.Notify_PawnKilled(); }
        public override IEnumerable<Gizmo> GetGizmos() => comps.SelectMany(c => c.CompGetGizmos());

        public override void ExposeData()
        {
            base.ExposeData();
            if (Scribe.mode == LoadSaveMode.LoadingVars) InitializeComps();
            foreach (var comp in comps) comp.CompExposeData();
        }
    }

    public class Hediff_Injury : HediffWithComps
    {
        public override float PainOffset => Severity * (def.injuryProps?.painPerSeverity ?? 0f);
    }

    public class Hediff_MissingPart : HediffWithComps
    {
        public bool IsFresh { get; set; } = true;
        public override bool ShouldRemove => false;
        public override string LabelBase => "缺失的" + Part.Label;
    }

    public class HediffComp
    {
        public HediffWithComps parent;
        public HediffCompProperties props;

        public Pawn Pawn => parent.pawn;
        public HediffDef Def => parent.def;
        public virtual void CompPostTick(ref float severityAdjustment) { }
        public virtual void CompPostPostAdd(DamageInfo? dinfo) { }
        public virtual void CompPostPostRemoved() { }
        public virtual void Notify_PawnKilled() { }
        public virtual IEnumerable<Gizmo> CompGetGizmos() { yield break; }
        public virtual void CompExposeData() { }
    }

    public class HediffComp_GetsPermanent : HediffComp
    {
        private bool isPermanentInt;
        public bool IsPermanent { get => isPermanentInt; set => isPermanentInt = value; }
        public override void CompExposeData() => Scribe_Values.Look(ref isPermanentInt, "isPermanent");
    }

    public static class HediffUtility
    {
        public static T TryGetComp<T>(this Hediff hd) where T : HediffComp => (hd as HediffWithComps)?.comps.OfType<T>().FirstOrDefault();
        public static bool IsPermanent(this Hediff hd) => hd.TryGetComp<HediffComp_GetsPermanent>()?.IsPermanent ?? false;
        public static bool CanHealNaturally(this Hediff_Injury hd) => !hd.IsPermanent();
    }

    public static class HediffMaker
    {
        public static Hediff MakeHediff(HediffDef def, Pawn pawn, BodyPartRecord partRecord = null)
        {
            var hediff = (Hediff)Activator.CreateInstance(def.hediffClass);
            hediff.def = def;
            hediff.pawn = pawn;
            hediff.Part = partRecord;
            hediff.PostMake();
            return hediff;
        }
    }

    public class HediffSet : IExposable
    {
        public Pawn pawn;
        public List<Hediff> hediffs = new List<Hediff>();

        public HediffSet(Pawn pawn) { this.pawn = pawn; }

        public Hediff GetFirstHediffOfDef(HediffDef def, bool mustBeVisible = false) =>
            def == null ? null : hediffs.FirstOrDefault(h => h.def == def && (!mustBeVisible || h.Visible));
        public bool HasHediff(HediffDef def, bool mustBeVisible = false) => GetFirstHediffOfDef(def, mustBeVisible) != null;

        public bool PartIsMissing(BodyPartRecord part)
        {
            for (var p = part; p != null; p = p.parent)
                if (hediffs.Any(h => h is Hediff_MissingPart && h.Part == p)) return true;
            return false;
        }

        public IEnumerable<BodyPartRecord> GetNotMissingParts(BodyPartHeight height = BodyPartHeight.Undefined, BodyPartDepth depth = BodyPartDepth.Undefined)
        {
            return pawn.RaceProps.body.AllParts.Where(p => !PartIsMissing(p)
                && (height == BodyPartHeight.Undefined || p.height == height)
                && (depth == BodyPartDepth.Undefined || p.depth == depth));
        }

        public List<Hediff_MissingPart> GetMissingPartsCommonAncestors() =>
            hediffs.OfType<Hediff_MissingPart>().Where(h => h.Part.parent == null || !PartIsMissing(h.Part.parent)).ToList();

        public BodyPartRecord GetBrain() =>
            GetNotMissingParts().FirstOrDefault(p => p.def.tags.Contains(BodyPartTagDefOf.ConsciousnessSource));

        public float PainTotal => Mathf.Clamp01(hediffs.Sum(h => h.PainOffset));

        /// <summary>How much of a part is still whole, 0..1.</summary>
        public float GetPartHealthFraction(BodyPartRecord part)
        {
            if (PartIsMissing(part)) return 0f;
            float injured = hediffs.Where(h => h is Hediff_Injury && h.Part == part).Sum(h => h.Severity);
            return Mathf.Clamp01(1f - injured / part.def.GetMaxHealth(pawn));
        }

        public void ExposeData()
        {
            Scribe_Collections.Look(ref hediffs, "hediffs", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                if (hediffs == null) hediffs = new List<Hediff>();
                foreach (var h in hediffs) h.ResolvePart(pawn);
            }
        }
    }

    public enum PawnHealthState { Mobile, Down, Dead }

    public class SummaryHealthHandler
    {
        private readonly Pawn pawn;
        public SummaryHealthHandler(Pawn pawn) { this.pawn = pawn; }

        public float SummaryHealthPercent
        {
            get
            {
                var parts = pawn.RaceProps.body.AllParts;
                return parts.Average(p => pawn.health.hediffSet.GetPartHealthFraction(p));
            }
        }
    }

    public class PawnCapacitiesHandler
    {
        private readonly Pawn pawn;
        public PawnCapacitiesHandler(Pawn pawn) { this.pawn = pawn; }
        public float GetLevel(PawnCapacityDef capacity) => PawnCapacityUtility.CalculateCapacityLevel(pawn.health.hediffSet, capacity);
    }

    public class Pawn_HealthTracker : IExposable
    {
        private Pawn pawn;
        public HediffSet hediffSet;
        public PawnHealthState State;
        public readonly SummaryHealthHandler summaryHealth;
        public readonly PawnCapacitiesHandler capacities;

        public Pawn_HealthTracker(Pawn pawn)
        {
            this.pawn = pawn;
            hediffSet = new HediffSet(pawn);
            summaryHealth = new SummaryHealthHandler(pawn);
            capacities = new PawnCapacitiesHandler(pawn);
        }

        public bool Dead => State == PawnHealthState.Dead;
        public bool Downed => State == PawnHealthState.Down;
        public float LethalDamageThreshold => 150f * pawn.HealthScale;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddHediff(Hediff hediff, BodyPartRecord part = null, DamageInfo? dinfo = null, DamageWorker.DamageResult result = null)
        {
            if (part != null) hediff.Part = part;
            hediff.pawn = pawn;
            if (hediff is Hediff_MissingPart)
            {
                // A missing part takes every wound on it and below it with it.
                hediffSet.hediffs.RemoveAll(h => h is Hediff_Injury && h.Part != null && IsUnder(h.Part, hediff.Part));
                hediffSet.hediffs.RemoveAll(h => h is Hediff_MissingPart && h.Part != hediff.Part && IsUnder(h.Part, hediff.Part));
            }
            else if (!(hediff is Hediff_Injury))
            {
                var existing = hediffSet.hediffs.FirstOrDefault(h => h.def == hediff.def && h.Part == hediff.Part);
                if (existing != null)
                {
                    existing.Severity += hediff.Severity;
                    return;
                }
            }
            hediffSet.hediffs.Add(hediff);
            hediff.PostAdd(dinfo);
            result?.hediffs.Add(hediff);
            Log.Message("[health] " + pawn.LabelShort + " +" + hediff.Label + (hediff.Part != null ? " @" + hediff.Part.Label : ""));
            CheckForStateChange(dinfo, hediff);
        }

        public Hediff AddHediff(HediffDef def, BodyPartRecord part = null, DamageInfo? dinfo = null, DamageWorker.DamageResult result = null)
        {
            var hediff = HediffMaker.MakeHediff(def, pawn, part);
            AddHediff(hediff, part, dinfo, result);
            return hediff;
        }

        public void RemoveHediff(Hediff hediff)
        {
            if (!hediffSet.hediffs.Remove(hediff)) return;
            hediff.PostRemoved();
            Log.Message("[health] " + pawn.LabelShort + " -" + hediff.LabelBase);
            CheckForStateChange(null, null);
        }

        private static bool IsUnder(BodyPartRecord part, BodyPartRecord ancestor)
        {
            for (var p = part; p != null; p = p.parent)
                if (p == ancestor) return true;
            return false;
        }

        public void RestorePart(BodyPartRecord part, Hediff diffException = null, bool checkStateChange = true)
        {
            hediffSet.hediffs.RemoveAll(h => h != diffException && h.Part != null && IsUnder(h.Part, part)
                && (h is Hediff_MissingPart || h is Hediff_Injury));
            Log.Message("[health] " + pawn.LabelShort + " restored " + part.Label);
            if (checkStateChange) CheckForStateChange(null, null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ShouldBeDeadFromLethalDamageThreshold()
        {
            return hediffSet.hediffs.OfType<Hediff_Injury>().Sum(h => h.Severity) >= LethalDamageThreshold;
        }

        public bool ShouldBeDead()
        {
            if (Dead) return true;
            if (hediffSet.PartIsMissing(pawn.RaceProps.body.corePart)) return true;
            if (hediffSet.hediffs.Any(h => h.def.lethalSeverity > 0f && h.Severity >= h.def.lethalSeverity)) return true;
            foreach (var capacity in new[] { PawnCapacityDefOf.Consciousness, PawnCapacityDefOf.BloodPumping })
                if (PawnCapacityUtility.TaggedParts(pawn, capacity).Any() && PawnCapacityUtility.TaggedParts(pawn, capacity).All(hediffSet.PartIsMissing))
                    return true;
            return ShouldBeDeadFromLethalDamageThreshold();
        }

        public bool ShouldBeDowned() =>
            capacities.GetLevel(PawnCapacityDefOf.Moving) < 0.15f || capacities.GetLevel(PawnCapacityDefOf.Consciousness) < 0.3f
            || hediffSet.PainTotal >= pawn.GetStatValue(StatDefOf.PainShockThreshold);

        public void CheckForStateChange(DamageInfo? dinfo, Hediff hediff)
        {
            if (Dead) return;
            if (ShouldBeDead())
            {
                pawn.Kill(dinfo, hediff);
                return;
            }
            var newState = ShouldBeDowned() ? PawnHealthState.Down : PawnHealthState.Mobile;
            if (newState != State)
            {
                State = newState;
                Log.Message("[health] " + pawn.LabelShort + (Downed ? " is downed" : " stands up"));
                if (Downed)
                {
                    pawn.jobs?.EndCurrentJob(Verse.AI.JobCondition.InterruptForced);
                    PawnDiedOrDownedThoughtsUtility.TryGiveThoughts(pawn, dinfo, PawnDiedOrDownedThoughtsKind.Downed);
                }
            }
        }

        public void HealthTick()
        {
            if (Dead) return;
            // A hediff added during this pass is judged for removal only after its own first tick.
            var ticked = hediffSet.hediffs.ToList();
            foreach (var hediff in ticked)
            {
                if (!hediffSet.hediffs.Contains(hediff)) continue;
                hediff.Tick();
                hediff.PostTick();
                if (Dead) return;
            }
            foreach (var hediff in ticked.Where(h => h.ShouldRemove && hediffSet.hediffs.Contains(h)).ToList()) RemoveHediff(hediff);
        }

        public void SetDead() => State = PawnHealthState.Dead;

        public void Notify_Resurrected()
        {
            State = PawnHealthState.Mobile;
            hediffSet.hediffs.RemoveAll(h => h.def == HediffDefOf.BloodLoss);
            // Missing parts come back, as the game's resurrection does by default.
            foreach (var missing in hediffSet.GetMissingPartsCommonAncestors()) RestorePart(missing.Part, checkStateChange: false);
            // A body that would die again at once is healed, worst wound first, until it would not.
            while (ShouldBeDeadFromLethalDamageThreshold())
            {
                var worst = hediffSet.hediffs.OfType<Hediff_Injury>().OrderByDescending(h => h.Severity).First();
                hediffSet.hediffs.Remove(worst);
            }
            CheckForStateChange(null, null);
        }

        public IEnumerable<Gizmo> GetGizmos() => hediffSet.hediffs.ToList().SelectMany(h => h.GetGizmos());

        public void ExposeData()
        {
            Scribe_Values.Look(ref State, "healthState");
            Scribe_Deep.Look(ref hediffSet, "hediffSet", pawn);
        }
    }

    public static class PawnCapacityUtility
    {
        /// <summary>The parts that feed a capacity: those with a tag named after it (MovingLimbCore feeds Moving).</summary>
        public static IEnumerable<BodyPartRecord> TaggedParts(Pawn pawn, PawnCapacityDef capacity) =>
            pawn.RaceProps.body.AllParts.Where(p => p.def.tags.Any(t => t.defName.StartsWith(capacity.defName)));

        /// <summary>
        /// The impactors list and forTradePrice are ignored here. The game's CalculateCapacityLevel
        /// fills impactors with the hediffs and parts that affect the level.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float CalculateCapacityLevel(HediffSet diffSet, PawnCapacityDef capacity, List<object> impactors = null, bool forTradePrice = false)
        {
            var pawn = diffSet.pawn;
            if (pawn.Dead) return 0f;
            var parts = TaggedParts(pawn, capacity).ToList();
            float level = parts.Count > 0 ? parts.Average(diffSet.GetPartHealthFraction) : 1f;
            foreach (var hediff in diffSet.hediffs)
            {
                var stage = hediff.CurStage;
                if (stage?.capMods == null) continue;
                foreach (var mod in stage.capMods)
                    if (mod.capacity == capacity) level += mod.offset;
            }
            return Mathf.Max(0f, level);
        }
    }

    public struct DamageInfo
    {
        public enum SourceCategory { ThingOrUnknown, Collapse }

        private DamageDef defInt;
        private float amountInt;
        private float armorPenetrationInt;
        private Thing instigatorInt;
        private BodyPartRecord hitPartInt;
        private ThingDef weaponInt;
        private bool ignoreArmorInt;

        public DamageInfo(DamageDef def, float amount, float armorPenetration = 0f, float angle = -1f, Thing instigator = null,
            BodyPartRecord hitPart = null, ThingDef weapon = null, SourceCategory category = SourceCategory.ThingOrUnknown,
            Thing intendedTarget = null, bool instigatorGuilty = true, bool spawnFilth = true)
        {
            // The angle, category, intended target, instigator-guilt and spawn-filth arguments are
            // dropped in this stub, whereas the game's DamageInfo stores them and exposes them
            // through its own properties.
            defInt = def;
            amountInt = amount;
            armorPenetrationInt = armorPenetration;
            instigatorInt = instigator;
            hitPartInt = hitPart;
            weaponInt = weapon;
            ignoreArmorInt = false;
        }

        public DamageDef Def => defInt;
        public float Amount => amountInt;
        public float ArmorPenetrationInt => armorPenetrationInt;
        public Thing Instigator => instigatorInt;
        public BodyPartRecord HitPart => hitPartInt;
        public ThingDef Weapon => weaponInt;
        public bool IgnoreArmor => ignoreArmorInt;
        public void SetAmount(float newAmount) => amountInt = newAmount;
        public void SetIgnoreArmor(bool ignoreArmor) => ignoreArmorInt = ignoreArmor;
        public void SetHitPart(BodyPartRecord part) => hitPartInt = part;
    }

    public class DamageWorker
    {
        public class DamageResult
        {
            public float totalDamageDealt;
            public List<Hediff> hediffs = new List<Hediff>();
        }

        public DamageDef def;

        /// <summary>Things lose hit points and are killed at zero.</summary>
        public virtual DamageResult Apply(DamageInfo dinfo, Thing thing)
        {
            var result = new DamageResult();
            if (thing is Pawn || !thing.def.useHitPoints) return result;
            int amount = Mathf.Max(1, Mathf.RoundToInt(dinfo.Amount));
            thing.HitPoints -= amount;
            result.totalDamageDealt = amount;
            if (thing.HitPoints <= 0)
            {
                thing.HitPoints = 0;
                thing.Kill(dinfo);
            }
            return result;
        }
    }

    public class DamageWorker_AddInjury : DamageWorker
    {
        public override DamageResult Apply(DamageInfo dinfo, Thing thing)
        {
            var pawn = thing as Pawn;
            if (pawn == null) return base.Apply(dinfo, thing);
            var result = new DamageResult();
            if (pawn.Dead || def.hediff == null) return result;
            var part = dinfo.HitPart ?? pawn.health.hediffSet.GetNotMissingParts(BodyPartHeight.Undefined, BodyPartDepth.Outside).RandomElement();
            if (part == null) return result;
            float amount = dinfo.Amount * pawn.GetStatValue(StatDefOf.IncomingDamageFactor);
            if (amount <= 0f) return result;
            var injury = (Hediff_Injury)HediffMaker.MakeHediff(def.hediff, pawn, part);
            injury.Severity = amount;
            FinalizeAndAddInjury(pawn, injury, dinfo, result);
            if (!pawn.Dead && !pawn.health.hediffSet.PartIsMissing(part) && pawn.health.hediffSet.GetPartHealthFraction(part) <= 0f)
            {
                var missing = (Hediff_MissingPart)HediffMaker.MakeHediff(HediffDefOf.MissingBodyPart, pawn, part);
                pawn.health.AddHediff(missing, part, dinfo, result);
            }
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected float FinalizeAndAddInjury(Pawn pawn, Hediff_Injury injury, DamageInfo dinfo, DamageResult result)
        {
            float severity = injury.Severity;
            result.totalDamageDealt += severity;
            pawn.health.AddHediff(injury, null, dinfo, result);
            return severity;
        }
    }

    public enum PawnDiedOrDownedThoughtsKind { Died, Downed }

    public static class PawnDiedOrDownedThoughtsUtility
    {
        /// <summary>Colonists of the victim's faction on its map remember losing an ally.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void TryGiveThoughts(Pawn victim, DamageInfo? dinfo, PawnDiedOrDownedThoughtsKind thoughtsKind)
        {
            if (thoughtsKind != PawnDiedOrDownedThoughtsKind.Died || victim.Faction == null) return;
            var map = victim.Corpse?.Map ?? victim.Map;
            if (map == null) return;
            foreach (var witness in map.mapPawns.FreeColonistsSpawned)
                if (witness != victim && witness.Faction == victim.Faction)
                    witness.needs?.mood?.thoughts.memories.TryGainMemory(ThoughtDefOf.WitnessedDeathAlly);
        }
    }

    public class ResurrectionParams { }

    public static class ResurrectionUtility
    {
        public static bool TryResurrect(Pawn pawn, ResurrectionParams parms = null)
        {
            if (!pawn.Dead) return false;
            var corpse = pawn.Corpse;
            var map = corpse?.Map;
            var pos = corpse?.Position ?? pawn.Position;
            if (corpse != null)
            {
                corpse.DeSpawn();
                corpse.InnerPawn = null;
            }
            pawn.corpse = null;
            pawn.health.Notify_Resurrected();
            if (map != null) GenSpawn.Spawn(pawn, pos, map);
            Log.Message("[health] " + pawn.LabelShort + " was resurrected");
            return true;
        }
    }

    public struct StatRequest
    {
        private Thing thingInt;
        public static StatRequest For(Thing thing) => new StatRequest { thingInt = thing };
        public bool HasThing => thingInt != null;
        public Thing Thing => thingInt;
    }

    public class StatWorker
    {
        protected StatDef stat;

        public void InitSetStat(StatDef newStat) => stat = newStat;

        /// <summary>
        /// applyPostProcess is passed along but has no effect in this stub. In the game's
        /// StatWorker it decides whether the stat's post-processing, such as its post-process
        /// curve, is applied before clamping.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetValue(StatRequest req, bool applyPostProcess = true)
        {
            float value = GetValueUnfinalized(req, applyPostProcess);
            return Mathf.Clamp(value, stat.minValue, stat.maxValue);
        }

        /// <summary>The thing's base value, plus every hediff stage's offsets, times its factors.</summary>
        public virtual float GetValueUnfinalized(StatRequest req, bool applyPostProcess = true)
        {
            var baseMod = req.Thing?.def.statBases?.FirstOrDefault(m => m.stat == stat);
            float value = baseMod?.value ?? stat.defaultBaseValue;
            if (req.Thing is Pawn pawn && pawn.health != null)
            {
                var stages = pawn.health.hediffSet.hediffs.Select(h => h.CurStage).Where(s => s != null).ToList();
                foreach (var stage in stages)
                    if (stage.statOffsets != null)
                        value += stage.statOffsets.Where(m => m.stat == stat).Sum(m => m.value);
                foreach (var stage in stages)
                    if (stage.statFactors != null)
                        foreach (var m in stage.statFactors.Where(m => m.stat == stat)) value *= m.value;
            }
            return value;
        }
    }

    public static class StatExtension
    {
        /// <summary>
        /// cacheStaleAfterTicks is ignored and the value is worked out afresh on every call, unlike
        /// the game, which can serve a cached stat value until it is that many ticks old.
        /// </summary>
        public static float GetStatValue(this Thing thing, StatDef stat, bool applyPostProcess = true, int cacheStaleAfterTicks = -1) =>
            stat.Worker.GetValue(StatRequest.For(thing), applyPostProcess);
    }
}
