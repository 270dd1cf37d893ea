/*
 * Provides the shared skeleton for the special moves: each subclass supplies its label, icon,
 * range, damage, cooldown and execution, and the base turns these into a clickable command whose
 * description is filled from those numbers. Cooldowns and move levels are stored in the pawn's
 * Hediff_QiBlood, keyed by class name, so each move class keeps its own timer and progress.
 * Subclasses call SetCooldown once their effect lands, which both starts the timer and counts one
 * use toward the next level. Command_ActionWithRightClick adds an optional right-click float menu
 * to a command.
 */
using RimWorld;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;
using Verse.AI;

namespace Wudao
{
    /// <summary>
    /// 绝招基类，所有挂载在功法中的绝招继承此类
    /// </summary>
    public abstract class TechniqueBase
    {
        protected Pawn pawn;
        protected Hediff_QiBlood qiBlood;
        /// <summary>
        /// Copied once from qiBlood at construction; subclasses read this field, so a later change
        /// of qiBlood.realm is not seen by this object.
        /// </summary>
        protected WudaoRealmDef realm;

        public abstract string LabelKey { get; }
        public abstract string DescKey { get; }
        public abstract string IconPath { get; }
        public abstract string FallbackIconPath { get; }

        public TechniqueBase(Pawn pawn, Hediff_QiBlood qiBlood)
        {
            this.pawn = pawn;
            this.qiBlood = qiBlood;
            this.realm = qiBlood.realm;
        }

        public abstract bool CanExecute();
        public abstract void Execute();
        public abstract float GetRange();
        public abstract float GetDamage();
        public abstract int GetCooldownTicks();

        public virtual Command_Action CreateGizmo()
        {
            var action = new Command_Action();
            action.defaultLabel = LabelKey.Translate();
            action.defaultDesc = BuildDescription();
            // Looks up the move's own icon without reporting a missing texture, then falls back to
            // the shared icon, where a missing texture is reported.
            action.icon = ContentFinder<Texture2D>.Get(IconPath, false) ?? ContentFinder<Texture2D>.Get(FallbackIconPath, true);
            // The gizmo disables itself only for the reasons in ApplyDisableReasons, so the
            // remaining conditions, such as being drafted, are tested again here at click time.
            action.action = delegate
            {
                if (CanExecute()) Execute();
            };
            ApplyDisableReasons(action);
            return action;
        }

        /// <summary>
        /// Cooldowns use the full class name (e.g. Technique_Charge), while levels and XP use
        /// TechKey without the prefix; the two key forms are kept apart.
        /// </summary>
        private string CooldownKey => this.GetType().Name;

        protected bool IsOnCooldown => qiBlood.IsOnCooldown(CooldownKey);

        protected void SetCooldown(int ticks)
        {
            qiBlood.SetCooldown(CooldownKey, ticks);
            // 对应必杀技XP+1，满级则升级
            var techKey = TechKey;
            // An empty key or SoulTransfer starts the cooldown but never gains XP or levels.
            if (string.IsNullOrEmpty(techKey) || techKey == "SoulTransfer") return;
            var level = GetTechLevel();
            // A missing XP entry reads as 0; XP shares the techLevels dictionary with levels and
            // is told apart by the __xp_ prefix.
            qiBlood.techLevels.TryGetValue("__xp_" + techKey, out int xp);
            xp++;
            qiBlood.techLevels["__xp_" + techKey] = xp;
            // 每级需要 5 + 3*level 次释放才能升级
            int xpNeeded = 5 + level * 3;
            if (xp >= xpNeeded)
            {
                qiBlood.techLevels["__xp_" + techKey] = 0;
                qiBlood.techLevels[techKey] = level + 1;
                if (pawn.Map != null)
                    MoteMaker.ThrowText(pawn.DrawPos, pawn.Map, "招式升级!", Color.green, 1.2f);
            }
        }

        /// <summary>
        /// 是否需要额外的 Gizmo
        /// </summary>
        public virtual Gizmo GetExtraGizmo() => null;

        protected virtual void ApplyDisableReasons(Command_Action cmd)
        {
            if (IsOnCooldown)
                cmd.Disable("冷却中...");
        }

        protected virtual string BuildDescription()
        {
            // The translation receives damage with one decimal, range with none, and cooldown in
            // seconds (ticks / 60), e.g. 600 ticks shown as 10.0.
            return DescKey.Translate(
                GetDamage().ToString("F1"),
                GetRange().ToString("F0"),
                (GetCooldownTicks() / 60f).ToString("F1")
            );
        }

        protected int GetMeleeLevel()
        {
            return pawn.skills?.GetSkill(SkillDefOf.Melee)?.Level ?? 0;
        }

        /// <summary>
        /// 获取伤害乘数（模组设置 × 功法）
        /// </summary>
        protected float GetEffectiveDamageMultiplier()
        {
            float mod = WudaoMod.Settings.techniqueDamageMultiplier;
            if (qiBlood != null) mod *= qiBlood.techniquePowerMultiplier;
            return mod;
        }

        /// <summary>
        /// 从类名推导绝招 key，如 Technique_BuddhaThrow → BuddhaThrow
        /// </summary>
        private string TechKey => GetType().Name.Replace("Technique_", "");

        /// <summary>
        /// 获取当前绝招等级（默认0级）
        /// </summary>
        protected int GetTechLevel()
        {
            if (qiBlood?.techLevels == null) return 0;
            return qiBlood.techLevels.TryGetValue(TechKey, out int lvl) ? lvl : 0;
        }

        /// <summary>
        /// 范围乘数：每级 +5%
        /// </summary>
        protected float GetTechRangeMultiplier() => 1f + GetTechLevel() * 0.05f;

        /// <summary>
        /// 伤害乘数：每级 +10%
        /// </summary>
        protected float GetTechDamageMultiplier() => 1f + GetTechLevel() * 0.1f;

        protected bool IsBusy()
        {
            // Returns false when there is no stance tracker or no current stance; any of the three
            // listed stance types counts as busy.
            if (pawn.stances?.curStance == null) return false;
            var stance = pawn.stances.curStance;
            return stance is Stance_Busy || stance is Stance_Warmup || stance is Stance_Cooldown;
        }

        protected void CancelBusyStance()
        {
            // Soft-cancels a current busy stance such as an attack warmup; the null-conditional
            // skips pawns without a stance tracker.
            pawn.stances?.CancelBusyStanceSoft();
        }

        /// <summary>
        /// 目标选择时的范围圈绘制回调
        /// </summary>
        protected void DrawRangeCircle(LocalTargetInfo target)
        {
            GenDraw.DrawTargetHighlight(target);
            // The ring is centred on the caster, not the target, and uses the move's own range.
            GenDraw.DrawRadiusRing(pawn.Position, GetRange());
        }
    }

    /// <summary>
    /// 支持右键的 Command_Action
    /// </summary>
    public class Command_ActionWithRightClick : Command_Action
    {
        public Func<List<FloatMenuOption>> rightClickOptions;

        public override GizmoResult GizmoOnGUI(Vector2 topLeft, float maxWidth, GizmoRenderParms parms)
        {
            var result = base.GizmoOnGUI(topLeft, maxWidth, parms);
            // The base draw runs first; then a right mouse-down event inside the gizmo's area
            // builds the options, and an empty list opens no menu. The event is used up, so the
            // other GUI passes of the same click open nothing.
            if (Event.current.type == EventType.MouseDown && Event.current.button == 1 && rightClickOptions != null)
            {
                // The hit area is the gizmo's width by 50 units down from its top-left corner.
                var rect = new Rect(topLeft.x, topLeft.y, GetWidth(maxWidth), 50f);
                if (rect.Contains(Event.current.mousePosition))
                {
                    var options = rightClickOptions();
                    if (options.Count > 0)
                        Find.WindowStack.Add(new FloatMenu(options));
                    Event.current.Use();
                }
            }
            return result;
        }
    }
}
