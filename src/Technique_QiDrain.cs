/*
 * Cuts random body parts off a living pawn within a realm-based range and turns the number cut
 * into qi blood for the caster. The share of parts comes from the caster's drainRatioIndex into
 * Ratios and is shown in the gizmo description. After the game is unpaused, the eligible parts are
 * counted once to size the cut. Then on each pass the candidates are rebuilt without the core part
 * or any part under a missing ancestor, and one is marked missing at random. The target is then
 * staggered and the gain is shown as floating text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Verse;
using RimWorld;
using UnityEngine;

namespace Wudao
{
    /// <summary>
    /// 吞噬 - 斩断身体部位转化气血
    /// 比例可调 (10/20/50/100%), 核心部位与父部位已缺失的部位不可选
    /// </summary>
    public class Technique_QiDrain : TechniqueBase
    {
        /// <summary>
        /// drainRatioIndex must be 0 to 3; any other value throws in DrainRatio.
        /// </summary>
        private static readonly float[] Ratios = { 0.1f, 0.2f, 0.5f, 1f };
        private float DrainRatio => Ratios[qiBlood.drainRatioIndex];
        private static HediffDef _missingPartDef;
        /// <summary>
        /// GetNamed with true reports an error if the def is absent; the result is cached across
        /// instances.
        /// </summary>
        private static HediffDef MissingPartDef => _missingPartDef ?? (_missingPartDef = DefDatabase<HediffDef>.GetNamed("MissingBodyPart", true));
        private static readonly string[] VitalPartNames = { };

        public Technique_QiDrain(Pawn pawn, Hediff_QiBlood qiBlood) : base(pawn, qiBlood) { }

        public override string LabelKey => "Wudao.QiDrainLabel";
        public override string DescKey => "Wudao.QiDrainDesc";
        public override string IconPath => "UI/Commands/QiDrain";
        public override string FallbackIconPath => "UI/Commands/AttackMelee";

        public override bool CanExecute() =>
            !IsOnCooldown && !pawn.Dead && !pawn.Downed && pawn.Drafted &&
            realm != null && realm.order >= 3;

        public override float GetDamage() => 0f;
        public override float GetRange()
        {
            // Realm orders 3, 4, 5 and 6 give 3, 5, 7 and 10 cells; anything else gives 3.
            if (realm == null) return 3f;
            switch (realm.order)
            {
                case 3: return 3f; case 4: return 5f; case 5: return 7f; case 6: return 10f;
                default: return 3f;
            }
        }
        public override int GetCooldownTicks() => 0;

        public override Command_Action CreateGizmo()
        {
            var cmd = base.CreateGizmo();
            // The current ratio is appended to the description, for example index 2 shows 50%.
            cmd.defaultDesc += string.Format("\n吞噬比例: {0:F0}%（武道界面调节）", DrainRatio * 100f);
            return cmd;
        }

        public override void Execute()
        {
            if (!CanExecute()) return;
            CancelBusyStance();
            float range = GetRange();
            var tp = new TargetingParameters
            {
                canTargetPawns = true, canTargetSelf = false, canTargetBuildings = false, canTargetLocations = false,
                validator = (TargetInfo t) =>
                {
                    var p = t.Thing as Pawn;
                    if (p == null || p == pawn || p.Dead) return false;
                    return pawn.Position.DistanceTo(p.Position) <= range;
                }
            };
            Find.Targeter.BeginTargeting(tp, delegate (LocalTargetInfo target)
            {
                GameComponent_DelayedActions.ExecuteWhenUnpaused(delegate ()
                {
                    Pawn ep = target.Thing as Pawn;
                    if (ep == null || ep.Dead || ep == pawn || !CanExecute()) return;

                    // 可选部位: 核心部位与内脏除外
                    List<BodyPartRecord> bodyParts = ep.health.hediffSet.GetNotMissingParts().ToList();
                    // This first pass only sets how many parts to cut; the actual choices are made
                    // on each pass below.
                    List<BodyPartRecord> validParts = new List<BodyPartRecord>();
                    foreach (var part in bodyParts)
                    {
                        if (part == ep.RaceProps?.body?.corePart) continue; // 核心部位不可吞噬
                        if (Array.IndexOf(VitalPartNames, part.def.defName) >= 0) continue; // 内脏不可吞噬
                        validParts.Add(part);
                    }
                    if (validParts.Count == 0) return;

                    // Example: 23 eligible parts at 20% gives ceil(4.6) = 5. Three parts at 10%
                    // gives ceil(0.3) = 1, and the floor keeps at least one cut.
                    int remove = Mathf.CeilToInt(validParts.Count * DrainRatio);
                    if (remove < 1) remove = 1;
                    int totalRemoved = 0;
                    for (int i = 0; i < remove; i++)
                    {
                        // 每移除一个后都重算: 父部位已缺失的部位不可再选
                        validParts.Clear();
                        // The list is rebuilt on each pass because a part just marked missing
                        // takes its child parts with it, and those must not be chosen.
                        foreach (var part in ep.health.hediffSet.GetNotMissingParts().ToList())
                        {
                            if (part == ep.RaceProps?.body?.corePart) continue;
                            bool onMissingChain = false;
                            // The walk goes up through every ancestor to the root, so a missing
                            // grandparent also rules a part out.
                            for (var par = part.parent; par != null; par = par.parent)
                                if (ep.health.hediffSet.PartIsMissing(par)) { onMissingChain = true; break; }
                            if (!onMissingChain) validParts.Add(part);
                        }
                        // The loop stops early once nothing is left, so totalRemoved can be lower
                        // than remove.
                        if (validParts.Count == 0) break;
                        var selected = validParts.RandomElement();
                        ep.health.AddHediff(HediffMaker.MakeHediff(MissingPartDef, ep, selected));
                        totalRemoved++;
                        FleckMaker.ThrowDustPuff(ep.Position.ToVector3Shifted() + new Vector3(Rand.Range(-0.5f, 0.5f), 0f, Rand.Range(-0.5f, 0.5f)), pawn.Map, 1.5f);
                    }

                    // Example: five parts cut give 5 / 3 ≈ 1.67 qi blood.
                    float qiGain = totalRemoved / 3f; // 每个部位转化 1/3 气血
                    if (qiGain > 0) qiBlood.AddQiBlood(qiGain);
                    // The null-conditionals skip the stagger for pawns without stance tracking.
                    ep.stances?.stagger?.StaggerFor(60, 0.17f);
                    MoteMaker.ThrowText(pawn.DrawPos, pawn.Map, string.Format("+{0:F1} 气血", qiGain), Color.green, 2f);
                    MoteMaker.ThrowText(ep.DrawPos, pawn.Map, string.Format("-{0}部位", totalRemoved), Color.red, 1.5f);
                });
            }, DrawRangeCircle, null, pawn);
        }
    }
}
