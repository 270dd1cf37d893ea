// Stand-in of the game (RimWorld/Verse) for running the mod here: gizmos, float menus, windows, the targeter and inspector tabs.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public enum GizmoState { Clear, Mouseover, Interacted, OpenedFloatMenu }

    public struct GizmoResult
    {
        public GizmoState State;
        public Event InteractEvent;
        public GizmoResult(GizmoState state) { State = state; InteractEvent = null; }
        public GizmoResult(GizmoState state, Event interactEvent) { State = state; InteractEvent = interactEvent; }
    }

    public struct GizmoRenderParms
    {
        public bool highLight;
        public bool lowLight;
    }

    public abstract class Gizmo
    {
        public bool disabled;
        public string disabledReason;

        public virtual float GetWidth(float maxWidth) => 75f;
        public abstract GizmoResult GizmoOnGUI(Vector2 topLeft, float maxWidth, GizmoRenderParms parms);

        public void Disable(string reason = null)
        {
            disabled = true;
            disabledReason = reason;
        }
    }

    public abstract class Command : Gizmo
    {
        public string defaultLabel;
        public string defaultDesc;
        public Texture2D icon;

        public virtual string Label => defaultLabel;

        /// <summary>Draws the button; a click on it while enabled is an interaction the caller then processes.</summary>
        public override GizmoResult GizmoOnGUI(Vector2 topLeft, float maxWidth, GizmoRenderParms parms)
        {
            // Only the label text, with the disabled reason appended, is drawn here. The game's
            // command draws its icon texture and shows the label under it.
            var rect = new Rect(topLeft.x, topLeft.y, GetWidth(maxWidth), 75f);
            Widgets.Label(rect, Label + (disabled ? " [" + disabledReason + "]" : ""));
            if (Widgets.ButtonInvisible(rect) && !disabled) return new GizmoResult(GizmoState.Interacted, Event.current);
            return new GizmoResult(GizmoState.Clear);
        }

        public virtual void ProcessInput(Event ev) { }
    }

    public class Command_Action : Command
    {
        public Action action;
        public override void ProcessInput(Event ev) => action();
    }

    public class Command_Toggle : Command
    {
        public Func<bool> isActive;
        public Action toggleAction;
        /// <summary>
        /// The on/off state is written into the label text here. The game leaves the label as it is
        /// and draws a check or cross over the icon instead.
        /// </summary>
        public override string Label => defaultLabel + (isActive() ? " [x]" : " [ ]");
        public override void ProcessInput(Event ev) => toggleAction();
    }

    public class FloatMenuOption
    {
        public string Label;
        public Action action;

        public FloatMenuOption(string label, Action action)
        {
            Label = label;
            this.action = action;
        }

        public bool Disabled => action == null;

        public void Chosen()
        {
            if (Disabled) Log.Message("[menu] " + Label + " is disabled");
            else action();
        }
    }

    public abstract class Window
    {
        public virtual void DoWindowContents(Rect inRect) { }
    }

    public class FloatMenu : Window
    {
        public readonly List<FloatMenuOption> options;
        public FloatMenu(List<FloatMenuOption> options) { this.options = options; }

        public override void DoWindowContents(Rect inRect)
        {
            for (int i = 0; i < options.Count; i++)
                Widgets.Label(new Rect(inRect.x, inRect.y + i * 30f, inRect.width, 30f), options[i].Label + (options[i].Disabled ? " (disabled)" : ""));
        }
    }

    public class WindowStack
    {
        public readonly List<Window> Windows = new List<Window>();
        public void Add(Window window) => Windows.Add(window);
        public bool TryRemove(Window window) => Windows.Remove(window);
        public T WindowOfType<T>() where T : Window => Windows.OfType<T>().LastOrDefault();
    }

    /// <summary>What a right-click of a pawn on a thing offers: the thing's comps' options, and a melee attack on a pawn when drafted.</summary>
    public static class FloatMenuMakerMap
    {
        public static List<FloatMenuOption> ChoicesFor(Thing clicked, Pawn pawn)
        {
            // Only the comps' options and a drafted melee attack are offered here. The game's menu
            // maker adds many more, such as going to, picking up or equipping the clicked thing.
            var options = new List<FloatMenuOption>();
            if (clicked is ThingWithComps twc)
                foreach (var comp in twc.comps) options.AddRange(comp.CompFloatMenuOptions(pawn));
            if (clicked is Pawn victim && victim != pawn && pawn.Drafted && !victim.Dead)
                options.Add(new FloatMenuOption("近战攻击" + victim.LabelShort, () => pawn.meleeVerbs.TryMeleeAttack(victim)));
            return options;
        }
    }

    public struct TargetInfo
    {
        private Thing thingInt;
        private IntVec3 cellInt;
        private Map mapInt;

        public TargetInfo(Thing thing) { thingInt = thing; cellInt = IntVec3.Invalid; mapInt = thing?.Map; }
        public TargetInfo(IntVec3 cell, Map map) { thingInt = null; cellInt = cell; mapInt = map; }

        public bool HasThing => thingInt != null;
        public Thing Thing => thingInt;
        public IntVec3 Cell => thingInt?.Position ?? cellInt;
        public Map Map => thingInt?.Map ?? mapInt;
        public bool IsValid => thingInt != null || cellInt.IsValid;
        public static implicit operator TargetInfo(Thing t) => new TargetInfo(t);
    }

    public struct LocalTargetInfo
    {
        private Thing thingInt;
        private IntVec3 cellInt;

        public LocalTargetInfo(Thing thing) { thingInt = thing; cellInt = IntVec3.Invalid; }
        public LocalTargetInfo(IntVec3 cell) { thingInt = null; cellInt = cell; }

        public static LocalTargetInfo Invalid => new LocalTargetInfo(IntVec3.Invalid);
        public bool HasThing => thingInt != null;
        public Thing Thing => thingInt;
        public IntVec3 Cell => thingInt?.Position ?? cellInt;
        public bool IsValid => thingInt != null || cellInt.IsValid;
        public TargetInfo ToTargetInfo(Map map) => thingInt != null ? new TargetInfo(thingInt) : new TargetInfo(cellInt, map);
        public static implicit operator LocalTargetInfo(Thing t) => new LocalTargetInfo(t);
        public static implicit operator LocalTargetInfo(IntVec3 c) => new LocalTargetInfo(c);
        public override string ToString() => thingInt != null ? thingInt.LabelShort : cellInt.ToString();
    }

    public class ITab
    {
        protected Vector2 size;
        protected string labelKey;

        public string Label => labelKey;
        public virtual bool IsVisible => true;
        protected Thing SelThing => Find.Selector.SingleSelectedThing;
        protected Pawn SelPawn => SelThing as Pawn;
        protected virtual void FillTab() { }

        /// <summary>One frame of the tab: what it draws is recorded by UIRecorder.</summary>
        public void DoTabGUI() => FillTab();
    }

    public static class InspectTabManager
    {
        private static readonly Dictionary<Type, ITab> sharedInstances = new Dictionary<Type, ITab>();

        public static ITab GetSharedInstance(Type tabType)
        {
            if (!sharedInstances.TryGetValue(tabType, out var tab))
                sharedInstances[tabType] = tab = (ITab)Activator.CreateInstance(tabType);
            return tab;
        }
    }
}

namespace RimWorld
{
    using Verse;

    public class TargetingParameters
    {
        public bool canTargetPawns = true;
        public bool canTargetBuildings = true;
        public bool canTargetItems;
        public bool canTargetLocations;
        public bool canTargetSelf;
        public bool canTargetAnimals = true;
        public bool canTargetHumans = true;
        public bool canTargetMechs = true;
        public bool neverTargetIncapacitated;
        public bool mapObjectTargetsMustBeAutoAttackable = true;
        public Predicate<TargetInfo> validator;

        public bool CanTarget(TargetInfo targ)
        {
            if (validator != null && !validator(targ)) return false;
            if (!targ.HasThing) return canTargetLocations;
            if (targ.Thing is Pawn pawn)
            {
                if (!canTargetPawns || (neverTargetIncapacitated && pawn.Downed)) return false;
                if (pawn.RaceProps.Humanlike) return canTargetHumans;
                return pawn.RaceProps.IsMechanoid ? canTargetMechs : canTargetAnimals;
            }
            if (targ.Thing is Building) return canTargetBuildings;
            return canTargetItems || validator != null;
        }
    }

    /// <summary>Holds the pending target request of a command until the player answers it with ClickTarget.</summary>
    public class Targeter
    {
        private TargetingParameters targetParams;
        private Action<LocalTargetInfo> action;
        private Action<LocalTargetInfo> highlightAction;
        private Func<LocalTargetInfo, bool> targetValidator;
        private Pawn caster;
        private Action actionWhenFinished;

        public bool IsTargeting => action != null;

        public void BeginTargeting(TargetingParameters targetParams, Action<LocalTargetInfo> action, Action<LocalTargetInfo> highlightAction = null,
            Func<LocalTargetInfo, bool> targetValidator = null, Pawn caster = null, Action actionWhenFinished = null, Texture2D mouseAttachment = null,
            bool playSoundOnAction = true, Action<LocalTargetInfo> onGuiAction = null, Action<LocalTargetInfo> onUpdateAction = null)
        {
            // mouseAttachment, playSoundOnAction, onGuiAction and onUpdateAction are accepted but
            // ignored here. The game draws the attachment at the cursor, plays a sound when a
            // target is taken, and calls the two actions every frame while targeting.
            this.targetParams = targetParams;
            this.action = action;
            this.highlightAction = highlightAction;
            this.targetValidator = targetValidator;
            this.caster = caster;
            this.actionWhenFinished = actionWhenFinished;
            Log.Message("[targeter] choose a target" + (caster != null ? " for " + caster.LabelShort : ""));
        }

        public void StopTargeting()
        {
            action = null;
            actionWhenFinished = null;
        }

        /// <summary>The player's click on a target; an invalid one is refused and targeting goes on.</summary>
        public bool ClickTarget(LocalTargetInfo target)
        {
            if (!IsTargeting) return false;
            // highlightAction runs once here, on the clicked target. The game calls it every frame
            // for the target under the mouse.
            highlightAction?.Invoke(target);
            var map = caster?.Map ?? Find.CurrentMap;
            if (!targetParams.CanTarget(target.ToTargetInfo(map)) || (targetValidator != null && !targetValidator(target)))
            {
                Messages.Message("无效目标: " + target, MessageTypeDefOf.RejectInput);
                return false;
            }
            var act = action;
            var finished = actionWhenFinished;
            StopTargeting();
            act(target);
            finished?.Invoke();
            return true;
        }
    }
}
