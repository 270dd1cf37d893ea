/*
 * Summons a player-faction copy of the caster beside it. It needs realm order 6 and costs five
 * revival charges. There is no targeting; one deferred action does all the steps in order once the
 * game is unpaused: take the charges, pick a cell, generate the pawn, copy the name and look,
 * spawn it, and give it qi blood state taken from the caster with a scaled share of the caster's
 * qi blood.
 */
using Verse;
using RimWorld;
using UnityEngine;

namespace Wudao
{
    /// <summary>
    /// 气血分身（召唤傀儡）
    /// CD 0, 需5血窍
    /// </summary>
    public class Technique_QiClone : TechniqueBase
    {
        /// <summary>
        /// Revival charges spent per clone; CanExecute and the disable reason both use the same
        /// threshold.
        /// </summary>
        private const int CloneCost = 5;

        public Technique_QiClone(Pawn pawn, Hediff_QiBlood qiBlood) : base(pawn, qiBlood) { }

        public override string LabelKey => "Wudao.QiCloneLabel";
        public override string DescKey => "Wudao.QiCloneDesc";
        public override string IconPath => "UI/Commands/QiClone";
        public override string FallbackIconPath => "UI/Commands/AttackMelee";

        public override bool CanExecute() =>
            !IsOnCooldown && !pawn.Dead && !pawn.Downed && pawn.Drafted &&
            realm != null && realm.order >= 6 && qiBlood.revivalCharges >= CloneCost;

        public override float GetDamage() => 0f;
        public override float GetRange() => 5f;
        public override int GetCooldownTicks() => 0;

        protected override void ApplyDisableReasons(Command_Action cmd)
        {
            base.ApplyDisableReasons(cmd);
            if (!IsOnCooldown && qiBlood.revivalCharges < CloneCost)
                cmd.Disable("需要5次血窍");
        }

        public override void Execute()
        {
            if (!CanExecute()) return;
            GameComponent_DelayedActions.ExecuteWhenUnpaused(delegate ()
            {
                // 同帧完成: 扣血窍 → 刷出 → 覆盖属性
                // Checked again, since a second press while paused may have spent the charges.
                if (!CanExecute()) return;
                CancelBusyStance();
                // The charges are taken before the clone is generated.
                qiBlood.revivalCharges -= CloneCost;
                // A random offset is added on each axis. If the chosen cell is not walkable or
                // lands on the caster, a walkable cell within 2 other than the caster's is used.
                IntVec3 targetPos = pawn.Position + new IntVec3(Rand.Range(-2, 2), 0, Rand.Range(-2, 2));
                if (!targetPos.Walkable(pawn.Map) || targetPos == pawn.Position) targetPos = CellFinder.RandomClosewalkCellNear(pawn.Position, pawn.Map, 2, c => c != pawn.Position);

                Pawn clone;
                // Generation runs inside SpawnGuard.AllowScope, which the using block disposes
                // even if generation throws.
                using (SpawnGuard.AllowScope())
                {
                    // If generating with the caster's kind throws, the Colonist kind is used
                    // instead.
                    try { clone = PawnGenerator.GeneratePawn(pawn.kindDef, Faction.OfPlayer); }
                    catch (System.Exception) { clone = PawnGenerator.GeneratePawn(PawnKindDefOf.Colonist, Faction.OfPlayer); }
                }
                // Only the name, hair and body type are copied from the caster; everything else
                // comes from generation.
                clone.Name = pawn.Name;
                if (pawn.story != null && clone.story != null) { clone.story.hairDef = pawn.story.hairDef; clone.story.bodyType = pawn.story.bodyType; }

                GenSpawn.Spawn(clone, targetPos, pawn.Map, Rot4.Random);

                // A freshly generated clone may have no qi blood hediff, so one is added when the
                // def exists. Without the def, the clone has no qi state.
                var cloneQi = QiBloodSystem.GetQiBlood(clone);
                if (cloneQi == null)
                {
                    HediffDef qiBloodDef = DefDatabase<HediffDef>.GetNamed("WudaoQiBlood", false);
                    if (qiBloodDef != null) { cloneQi = (Hediff_QiBlood)HediffMaker.MakeHediff(qiBloodDef, clone); clone.health.AddHediff(cloneQi); }
                }
                if (cloneQi != null)
                {
                    // 继承比例: 45% + 每级5%
                    float inheritRatio = 0.45f + GetTechLevel() * 0.05f;
                    cloneQi.realm = qiBlood.realm; cloneQi.qiBlood = qiBlood.qiBlood * inheritRatio;
                    // The technique list is copied into a new list, so later unlocks on one pawn
                    // do not change the other.
                    cloneQi.combatExp = qiBlood.combatExp; cloneQi.unlockedTechniques = new System.Collections.Generic.List<string>(qiBlood.unlockedTechniques);
                }

                FleckMaker.ThrowDustPuff(clone.DrawPos, pawn.Map, 3f);
                MoteMaker.ThrowText(clone.DrawPos, pawn.Map, "气血分身!", Color.cyan, 2f);
                SetCooldown(GetCooldownTicks());
                Messages.Message("Wudao.QiCloneMessage".Translate(pawn.LabelShort), pawn, MessageTypeDefOf.PositiveEvent);
            });
        }
    }
}
