/*
 * Lets a realm-6 fighter absorb a stronger corpse's realm or move all of its cultivation into a
 * living humanlike pawn. Every gizmo entry calls ExecuteTransfer with its mode, whose validator
 * screens corpses and living pawns by range, race and realm order. The chosen target is handled
 * after the delayed-action component runs the callback, inside a try block that logs any
 * exception. Corpses go to InheritFromCorpse, which overwrites the caster's data and consumes the
 * body. Living pawns go to TransferToLiving. In the "all" mode it copies the caster's data onto the
 * target, hands over blade-aura charges, swaps names and strips the caster. The other modes give
 * only the realm with its techniques, only the qi-blood pool (to a pawn with a realm), or only the
 * blade-aura charges (to a pawn with an aura), adding them to its own; the caster keeps its body
 * and the rest.
 */
using System;
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;

namespace Wudao
{
    // 夺舍：六境武者继承尸体的境界，或将意识与境界转移到活人身上
    public class Technique_SoulTransfer : TechniqueBase
    {
        public override string LabelKey => "Wudao.SoulTransferLabel";
        public override string DescKey => "Wudao.SoulTransferDesc";
        // 使用专用图标
        public override string IconPath => "UI/Commands/SoulTransfer";
        public override string FallbackIconPath => "UI/Commands/AttackMelee";

        public Technique_SoulTransfer(Pawn pawn, Hediff_QiBlood qiBlood) : base(pawn, qiBlood) { }

        public override bool CanExecute()
        {
            // Realm order 6 or higher is required, which matches the validator's rule that only
            // realm 6+ corpses qualify.
            return !IsOnCooldown && !pawn.Dead && !pawn.Downed && pawn.Drafted && realm != null && realm.order >= 6;
        }

        public override float GetDamage() => 0f;
        public override float GetRange() => 24.9f;
        public override int GetCooldownTicks() => 600;

        public override Command_Action CreateGizmo()
        {
            var cmd = new Command_ActionWithRightClick();
            cmd.defaultLabel = Translator.Translate(LabelKey);
            cmd.defaultDesc = BuildDescription();
            cmd.icon = ContentFinder<Texture2D>.Get(IconPath, false) ?? ContentFinder<Texture2D>.Get(FallbackIconPath);
            cmd.action = () => ExecuteTransfer("all");
            ApplyDisableReasons(cmd);
            cmd.rightClickOptions = () =>
            {
                // When the technique is unavailable, the menu is empty.
                if (!CanExecute()) return new List<FloatMenuOption>();
                var options = new List<FloatMenuOption>();
                options.Add(new FloatMenuOption("传功全部", () => ExecuteTransfer("all")));
                options.Add(new FloatMenuOption("只传境界", () => ExecuteTransfer("realm")));
                options.Add(new FloatMenuOption("只传气血", () => ExecuteTransfer("qi")));
                options.Add(new FloatMenuOption("只传刀罡", () => ExecuteTransfer("blade")));
                return options;
            };
            return cmd;
        }

        public override void Execute()
        {
            ExecuteTransfer("all");
        }

        private void ExecuteTransfer(string mode)
        {
            if (!CanExecute()) return;
            CancelBusyStance();

            TargetingParameters parameters = new TargetingParameters
            {
                canTargetPawns = true,
                canTargetLocations = false,
                canTargetBuildings = false,
                canTargetSelf = false,
                validator = (TargetInfo t) =>
                {
                    if (pawn == null || qiBlood?.realm == null) return false;
                    var targetThing = t.HasThing ? t.Thing : null;
                    if (targetThing == null) return false;
                    if (pawn.Position.DistanceTo(targetThing.Position) > GetRange()) return false;

                    // A corpse qualifies only if its pawn was humanlike and had realm order 6 or
                    // more, strictly above the caster's; an equal-realm corpse is rejected.
                    Corpse corpse = targetThing as Corpse;
                    if (corpse != null)
                    {
                        Pawn innerPawn = corpse.InnerPawn;
                        if (innerPawn == null || !innerPawn.RaceProps.Humanlike) return false;
                        var targetQb = QiBloodSystem.GetQiBlood(innerPawn);
                        if (targetQb?.realm == null || targetQb.realm.order < 6) return false;
                        if (realm != null && targetQb.realm.order <= realm.order) return false;
                        return true;
                    }

                    // A living humanlike pawn qualifies if it has a realm below the caster's or no
                    // realm at all. A pawn with no QiBlood hediff passes, except for only qi-blood,
                    // which needs a realm, and only the blade aura, which needs an aura.
                    Pawn targetPawn = targetThing as Pawn;
                    if (targetPawn != null && !targetPawn.Dead && targetPawn != pawn)
                    {
                        if (!targetPawn.RaceProps.Humanlike) return false;
                        var targetQb = QiBloodSystem.GetQiBlood(targetPawn);
                        if (targetQb?.realm != null && realm != null && targetQb.realm.order >= realm.order)
                            return false;
                        if (mode == "qi" && targetQb?.realm == null) return false;
                        if (mode == "blade" && targetPawn.health.hediffSet.GetFirstHediffOfDef(DefDatabase<HediffDef>.GetNamed("WudaoBladeAura", false)) == null) return false;
                        return true;
                    }
                    return false;
                }
            };

            Find.Targeter.BeginTargeting(parameters, (LocalTargetInfo target) =>
            {
                GameComponent_DelayedActions.ExecuteWhenUnpaused(delegate
                {
                    try
                    {
                        // State is checked again after the delay. Any exception from either branch
                        // is logged and not rethrown.
                        if (qiBlood == null || realm == null || pawn == null || pawn.Dead || !CanExecute()) return;
                        if (!target.IsValid) return;

                        Thing thing = target.HasThing ? target.Thing : null;
                        if (thing == null) return;

                        Corpse targetCorpse = thing as Corpse;
                        if (targetCorpse != null)
                        {
                            InheritFromCorpse(targetCorpse);
                            return;
                        }

                        Pawn targetPawn = thing as Pawn;
                        if (targetPawn != null && !targetPawn.Dead && targetPawn != pawn)
                        {
                            TransferToLiving(targetPawn, mode);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        Log.Error($"SoulTransfer: {ex}");
                    }
                });
            }, (LocalTargetInfo t) => DrawRangeCircle(t), null, pawn);
        }

        private void InheritFromCorpse(Corpse targetCorpse)
        {
            Pawn innerPawn = targetCorpse.InnerPawn;
            if (innerPawn == null) return;

            var targetHediff = QiBloodSystem.GetQiBlood(innerPawn);
            if (targetHediff?.realm == null) return;
            // Repeats the validator's strictly-higher rule, because the corpse's data is read
            // again here.
            if (realm != null && targetHediff.realm.order <= realm.order) return;

            // The realm def is fetched again by defName. The lists and dictionaries are copied
            // into new instances, so the caster does not share collections with the corpse's
            // hediff, and the corpse is destroyed just after.
            qiBlood.realm = DefDatabase<WudaoRealmDef>.GetNamed(targetHediff.realm.defName);
            qiBlood.qiBlood = targetHediff.qiBlood;
            qiBlood.combatExp = targetHediff.combatExp;
            qiBlood.revivalCharges = targetHediff.revivalCharges;
            qiBlood.unlockedTechniques = new List<string>(targetHediff.unlockedTechniques);
            qiBlood.passiveLevels = new Dictionary<string, int>(targetHediff.passiveLevels);
            qiBlood.techLevels = new Dictionary<string, int>(targetHediff.techLevels);
            qiBlood.boneTalent = targetHediff.boneTalent;
            qiBlood.comprehension = targetHediff.comprehension;

            SetCooldown(0);

            // The caster joins the player faction, and the corpse vanishes without leaving
            // anything behind.
            if (Faction.OfPlayer != null)
                pawn.SetFaction(Faction.OfPlayer);

            targetCorpse.Destroy(DestroyMode.Vanish);
            // The 600-tick cooldown starts here.
            SetCooldown(GetCooldownTicks());
            Messages.Message($"{pawn.LabelShort} 从尸体继承了 {targetHediff.realm.label} 的境界！血窍×{targetHediff.revivalCharges}",
                pawn, MessageTypeDefOf.PositiveEvent);
        }

        private void TransferToLiving(Pawn victim, string mode)
        {
            bool all = mode == "all", givesRealm = all || mode == "realm";
            // 保存原身数据
            string realmDefName = realm.defName;
            // All caster data is captured into locals first, because the caster's hediff is
            // removed at the end of this method.
            float qb = qiBlood.qiBlood;
            float ce = qiBlood.combatExp;
            int rc = qiBlood.revivalCharges;
            var techniques = new List<string>(qiBlood.unlockedTechniques);
            var passives = new Dictionary<string, int>(qiBlood.passiveLevels);
            var techLevels = new Dictionary<string, int>(qiBlood.techLevels);
            float bone = qiBlood.boneTalent;
            float comp = qiBlood.comprehension;
            Name originalName = pawn.Name;

            // 给被害者添加武道系统
            var qiBloodDef = DefDatabase<HediffDef>.GetNamed("WudaoQiBlood", false);
            // A missing def aborts before any data moves, so both pawns are left untouched.
            if (qiBloodDef == null) return;

            var victimHediff = QiBloodSystem.GetQiBlood(victim);
            // An existing victim hediff is reused and fully overwritten. One is created only when
            // the victim has none.
            if (victimHediff == null)
            {
                victimHediff = (Hediff_QiBlood)HediffMaker.MakeHediff(qiBloodDef, victim);
                victim.health.AddHediff(victimHediff);
            }

            if (givesRealm) victimHediff.realm = DefDatabase<WudaoRealmDef>.GetNamed(realmDefName);
            if (all) victimHediff.qiBlood = qb;
            else if (mode == "qi") victimHediff.AddQiBlood(qb);
            if (all) { victimHediff.combatExp = ce; victimHediff.revivalCharges = rc; }
            if (givesRealm)
            {
                victimHediff.unlockedTechniques = new List<string>(techniques);
                victimHediff.passiveLevels = new Dictionary<string, int>(passives);
                victimHediff.techLevels = new Dictionary<string, int>(techLevels);
            }
            if (all) { victimHediff.boneTalent = bone; victimHediff.comprehension = comp; }
            // Clearing the victim's technique cooldowns lets the new body act at once.
            victimHediff.techCooldowns.Clear();

            var bladeAuraDef = DefDatabase<HediffDef>.GetNamed("WudaoBladeAura", false);
            if (bladeAuraDef != null && (all || mode == "blade"))
            {
                // Blade-aura charges and maximum move across, creating an aura on the victim if it
                // has none. The caster's aura is then removed, so the charges end up in one body. A
                // partial transfer adds the charges to the victim's own and empties the caster's.
                var donorAura = pawn.health.hediffSet.GetFirstHediffOfDef(bladeAuraDef) as Hediff_BladeAura;
                if (donorAura != null)
                {
                    var transferredAura = victim.health.hediffSet.GetFirstHediffOfDef(bladeAuraDef) as Hediff_BladeAura;
                    if (transferredAura == null)
                    {
                        transferredAura = (Hediff_BladeAura)HediffMaker.MakeHediff(bladeAuraDef, victim);
                        victim.health.AddHediff(transferredAura);
                    }
                    transferredAura.charges = all ? donorAura.charges : transferredAura.charges + donorAura.charges;
                    if (all) { transferredAura.maxCharges = donorAura.maxCharges; pawn.health.RemoveHediff(donorAura); }
                    else donorAura.charges = 0;
                }
            }

            if (!all)
            {
                // A partial transfer is no possession: the caster stays in its body, spends the
                // qi-blood it gave and starts the cooldown.
                if (mode == "qi") qiBlood.qiBlood = 0f;
                SetCooldown(GetCooldownTicks());
                Messages.Message($"{pawn.LabelShort} 传功于 {victim.LabelShort}。", victim, MessageTypeDefOf.PositiveEvent);
                return;
            }

            // 被害者转敌为友
            if (Faction.OfPlayer != null)
                victim.SetFaction(Faction.OfPlayer);

            // 身份交换：穿越者获得被害者的名字
            if (originalName != null && victim.Name != null)
            {
                // After the swap, the victim's body, which now holds the realm, carries the
                // caster's original name, and the old body takes the victim's name. The swap is
                // skipped if either name is null.
                pawn.Name = victim.Name;
                victim.Name = originalName;
            }

            // 从原身移除武道系统
            string[] hediffsToRemove = new string[] { "WudaoVajraBody", "WudaoImmovable", "WudaoWuFaWuNian", "WudaoBloodAperture", "WudaoQiBloodStats" };
            // Each listed hediff is removed from the caster when both its def and an instance
            // exist.
            foreach (var hd in hediffsToRemove)
            {
                var def = DefDatabase<HediffDef>.GetNamed(hd, false);
                if (def == null) continue;
                var h = pawn.health.hediffSet.GetFirstHediffOfDef(def);
                if (h != null) pawn.health.RemoveHediff(h);
            }
            // The QiBlood hediff is removed last, after its values were copied out above.
            pawn.health.RemoveHediff(qiBlood);

            Messages.Message($"{victim.LabelShort} 被夺舍！意识与境界全部转移，继承 {realm.label}。" +
                $"原身 {pawn.LabelShort} 武道尽失。血窍×{rc}",
                victim, MessageTypeDefOf.PositiveEvent);
        }
    }
}
