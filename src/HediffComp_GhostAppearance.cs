/*
 * Supplies a tint colour through the comp's properties; the comp itself adds no behaviour.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace Wudao
{
    /// <summary>
    /// 鬼影 — 外观颜色设定。
    /// </summary>
    public class HediffCompProperties_GhostAppearance : HediffCompProperties
    {
        /// <summary>
        /// The default is a bluish colour at 40% opacity.
        /// </summary>
        public Color ghostColor = new Color(0.45f, 0.55f, 0.85f, 0.4f);
        public HediffCompProperties_GhostAppearance() { compClass = typeof(HediffComp_GhostAppearance); }
    }

    public class HediffComp_GhostAppearance : HediffComp
    {

    }
}
