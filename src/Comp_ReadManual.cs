/*
 * Adds a read option to the manual's right-click menu that turns a non-fighter with Melee level 20
 * into a fighter by granting qi-blood. CanRead returns a reason string, or null when reading is
 * allowed. When a reason is returned, the menu shows it in a disabled option. On a successful
 * grant the manual is consumed.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace Wudao
{
    public class CompProperties_ReadManual : CompProperties
    {
        public CompProperties_ReadManual() { compClass = typeof(Comp_ReadManual); }
    }

    public class Comp_ReadManual : ThingComp
    {

        public override IEnumerable<FloatMenuOption> CompFloatMenuOptions(Pawn selPawn)
        {
            if (selPawn == null || selPawn.Dead || selPawn.Downed) yield break;
            string reason = CanRead(selPawn);
            if (reason == null)
                yield return new FloatMenuOption("阅读", () => Read(selPawn));
            else
                yield return new FloatMenuOption("阅读 (" + reason + ")", null);
        }

        private string CanRead(Pawn pawn)
        {
            // If skills or the Melee skill is null, the lifted comparison null < 20 is false, so
            // this check passes.
            if (pawn.skills?.GetSkill(SkillDefOf.Melee)?.Level < 20) return "格斗技能不足20级";
            if (QiBloodSystem.GetQiBlood(pawn) != null) return "已是武者";
            return null;
        }

        private void Read(Pawn pawn)
        {
            // The check repeats because the pawn's state can change between opening the menu and
            // choosing the option.
            if (CanRead(pawn) != null) return;
            if (QiBloodSystem.TryGrantQiBlood(pawn))
            {
                Messages.Message("Wudao.ReadManualSuccess".Translate(pawn.LabelShort), pawn, MessageTypeDefOf.PositiveEvent);
                // The manual is destroyed only when the grant succeeds, so a failed grant leaves
                // it in place.
                parent.Destroy(DestroyMode.Vanish);
            }
        }
    }
}
