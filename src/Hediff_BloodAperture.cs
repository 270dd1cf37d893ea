/*
 * Shows the hediff's Severity, rounded to a whole number, in brackets after its label.
 */
using Verse;
using RimWorld;
using UnityEngine;

namespace Wudao
{
    /// <summary>
    /// 气血窍 — 复活Hediff，显示当前复活次数。
    /// </summary>
    public class Hediff_BloodAperture : HediffWithComps
    {
        public override string LabelInBrackets
        {
            get => Severity.ToString("F0");
        }
    }
}
