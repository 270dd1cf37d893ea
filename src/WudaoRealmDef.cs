/*
 * Holds per-realm data loaded as a Def: ordering, qi blood thresholds and cap, combat bonuses, and
 * flags. damageMultiplier defaults to 1, so realms that omit it leave damage unchanged.
 */
using System.Collections.Generic;
using Verse;

namespace Wudao
{
    public class WudaoRealmDef : Def
    {
        public int order;
        public float requiredQiBlood;
        public float qiBloodCap;
        public float requiredCombatExp;
        public float armorPenetration;
        public float damageReduction;
        public float damageReflectChance;
        public float damageMultiplier = 1.0f;
        public bool immuneToDisease;
        public bool canRegenerateLimbs;
        public bool noCooldown;
        public float noEatDays;
        public List<string> unlockedTechniques = new List<string>();
        public string realmEffectDescription;
    }
}
