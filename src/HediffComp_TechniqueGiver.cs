/*
 * Builds combat buttons for a drafted cultivator from the techniques unlocked in their
 * Hediff_QiBlood. Each gizmo request walks the unlocked names and skips hidden ones. It turns each
 * remaining name into a technique object through a fixed name table, then yields that technique's
 * main button plus an optional second one. Pawns without a realm get no buttons.
 */
using System.Collections.Generic;
using Verse;

namespace Wudao
{
    public class HediffCompProperties_TechniqueGiver : HediffCompProperties
    {
        public HediffCompProperties_TechniqueGiver() => compClass = typeof(HediffComp_TechniqueGiver);
    }

    public class HediffComp_TechniqueGiver : HediffComp
    {
        public override IEnumerable<Gizmo> CompGetGizmos()
        {
            if (!Pawn.Drafted) yield break;
            var h = QiBloodSystem.GetQiBlood(Pawn);
            if (h?.realm == null) yield break;

            // New technique objects are created on every call, and nothing keeps them between
            // calls.
            foreach (var techName in h.unlockedTechniques)
            {
                if (!h.IsTechniqueVisible(techName)) continue;
                var tech = CreateTechnique(techName, h);
                if (tech != null)
                {
                    yield return tech.CreateGizmo();
                    var extra = tech.GetExtraGizmo();
                    if (extra != null) yield return extra;
                }
            }
        }

        private TechniqueBase CreateTechnique(string name, Hediff_QiBlood h)
        {
            // Names are matched exactly and case-sensitively. An unlisted name returns null and is
            // silently skipped, so a new technique needs a case here before it gets a button.
            switch (name)
            {
                case "HandBlade": return new Technique_HandBlade(Pawn, h);
                case "RemoteStrike": return new Technique_RemoteStrike(Pawn, h);
                case "SplittingFist": return new Technique_SplittingFist(Pawn, h);
                case "BuddhaThrow": return new Technique_BuddhaThrow(Pawn, h);
                case "SoulTransfer": return new Technique_SoulTransfer(Pawn, h);
                case "ExplosionForce": return new Technique_ExplosionForce(Pawn, h);
                case "DoomsdayWolf": return new Technique_DoomsdayWolf(Pawn, h);
                case "QiClone": return new Technique_QiClone(Pawn, h);
                case "QiDrain": return new Technique_QiDrain(Pawn, h);
                case "NeuralControl": return new Technique_NeuralControl(Pawn, h);
                case "QiAbsorb": return new Technique_QiAbsorb(Pawn, h);
                case "YuanShen": return new Technique_YuanShen(Pawn, h);
                case "Charge": return new Technique_Charge(Pawn, h);
                case "QiSteal": return new Technique_QiSteal(Pawn, h);
                default: return null;
            }
        }
    }
}
