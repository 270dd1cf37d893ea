// Stand-in of the game (RimWorld/Verse) for running the mod here: def classes, DefOf tables and small value types.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public class HediffDef : Def
    {
        public Type hediffClass = typeof(HediffWithComps);
        public List<HediffCompProperties> comps;
        public bool makesSickThought;
        public float initialSeverity = 0.5f;
        public float minSeverity;
        public float maxSeverity = float.MaxValue;
        public bool isBad = true;
        public List<HediffStage> stages;
        public InjuryProps injuryProps;
        public float lethalSeverity = -1f;
    }

    public class InjuryProps
    {
        public float painPerSeverity;
        public float bleedRate;
    }

    public class HediffStage
    {
        public float painOffset;
        public List<StatModifier> statFactors;
        public List<StatModifier> statOffsets;
        public List<PawnCapacityModifier> capMods = new List<PawnCapacityModifier>();
        public float pctAllThoughtNullification;
        public float minSeverity;
        public string label;
    }

    public class HediffCompProperties
    {
        public Type compClass;
    }

    public class DamageDef : Def
    {
        public Type workerClass = typeof(DamageWorker);
        public HediffDef hediff;
        public bool externalViolence;
        public bool harmsHealth = true;
        public bool isExplosive;
        public int defaultDamage = -1;
        private DamageWorker workerInt;

        public DamageWorker Worker
        {
            get
            {
                if (workerInt == null)
                {
                    workerInt = (DamageWorker)Activator.CreateInstance(workerClass);
                    workerInt.def = this;
                }
                return workerInt;
            }
        }
    }

    public class JobDef : Def
    {
        public Type driverClass;
        public string reportString;
    }

    [Flags]
    public enum WorkTags { None = 0, Violent = 1, Social = 2, Intellectual = 4, ManualDumb = 8 }

    public class WorkTypeDef : Def
    {
        public string labelShort;
        public WorkTags workTags;
    }

    public enum ThingCategory { None, Pawn, Item, Building, Projectile, Mote, Filth, Plant, Ethereal }
    public enum Traversability { Standable, PassThroughOnly, Impassable }
    public enum AltitudeLayer { Floor, Item, Building, Pawn, Projectile, MoteOverhead }

    public class GraphicData
    {
        public string texPath;
        public Type graphicClass;
    }

    /// <summary>
    /// An empty marker in this stub. In the game, Graphic_Single is a graphic that draws one
    /// texture.
    /// </summary>
    public class Graphic_Single { }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(ThingWithComps);
        public ThingCategory category;
        public List<CompProperties> comps = new List<CompProperties>();
        public bool useHitPoints = true;
        public List<StatModifier> statBases;
        public List<Type> inspectorTabs;
        public List<ITab> inspectorTabsResolved;
        public RaceProperties race;
        public IntVec2 size = new IntVec2(1, 1);
        public bool hasInteractionCell;
        public IntVec3 interactionCellOffset;
        public Traversability passability;
        public GraphicData graphicData;
        public int stackLimit = 1;
        public AltitudeLayer altitudeLayer;

        public override void ResolveReferences()
        {
            // Only the inspector tabs are resolved here. The game's ThingDef.ResolveReferences
            // also resolves its comps and much other data.
            inspectorTabsResolved = inspectorTabs?.Select(InspectTabManager.GetSharedInstance).ToList();
        }
    }

    public class CompProperties
    {
        public Type compClass = typeof(ThingComp);
    }

    public enum Intelligence { Animal, ToolUser, Humanlike }

    public class RaceProperties
    {
        public Intelligence intelligence;
        public FleshTypeDef fleshType;
        public BodyDef body;
        public float baseBodySize = 1f;
        public float baseHealthScale = 1f;
        public float lifeExpectancy = 80f;

        public bool Humanlike => intelligence == Intelligence.Humanlike;
        public bool IsMechanoid => fleshType?.defName == "Mechanoid";
        public bool Animal => intelligence == Intelligence.Animal && !IsMechanoid;
    }

    public class BodyDef : Def
    {
        public BodyPartRecord corePart;
        public List<BodyPartRecord> AllParts = new List<BodyPartRecord>();

        public override void ResolveReferences()
        {
            AllParts.Clear();
            void Walk(BodyPartRecord part, BodyPartRecord parent)
            {
                part.parent = parent;
                part.body = this;
                part.Index = AllParts.Count;
                AllParts.Add(part);
                if (part.parts != null)
                    foreach (var child in part.parts) Walk(child, part);
            }
            if (corePart != null) Walk(corePart, null);
        }
    }

    public enum BodyPartHeight { Undefined, Bottom, Middle, Top }
    public enum BodyPartDepth { Undefined, Inside, Outside }

    public class BodyPartRecord
    {
        public BodyPartDef def;
        public string customLabel;
        public BodyPartHeight height;
        public BodyPartDepth depth;
        public float coverage = 1f;
        public List<BodyPartRecord> parts = new List<BodyPartRecord>();
        public BodyPartRecord parent;
        public BodyDef body;
        public int Index;

        public string Label => customLabel ?? def.label ?? def.defName;
        public bool IsCorePart => parent == null;
        public override string ToString() => Label;
    }

    public class BodyPartDef : Def
    {
        public int hitPoints = 10;
        public List<BodyPartTagDef> tags = new List<BodyPartTagDef>();

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public float GetMaxHealth(Pawn pawn)
        {
            return Mathf.CeilToInt(hitPoints * pawn.HealthScale);
        }
    }

    public class BodyPartTagDef : Def { }
    public class PawnCapacityDef : Def { }
    public class MentalStateDef : Def { }
    public class MessageTypeDef : Def { }
    public class FleckDef : Def { }
    public class HairDef : Def { }
    public class BodyTypeDef : Def { }
    public class HeadTypeDef : Def { }
    public class ReservationLayerDef : Def { }

    public class PawnKindDef : Def
    {
        public ThingDef race;
        public float combatPower = 100f;
    }

    public class PawnCapacityModifier
    {
        public PawnCapacityDef capacity;
        public float offset;
    }

    public struct IntVec2
    {
        public int x, z;
        public IntVec2(int x, int z) { this.x = x; this.z = z; }
        public override string ToString() => "(" + x + ", " + z + ")";
        public static IntVec2 FromString(string s)
        {
            var parts = s.Trim('(', ')', ' ').Split(',');
            return new IntVec2(int.Parse(parts[0]), int.Parse(parts[1]));
        }
    }

    public struct IntVec3 : IEquatable<IntVec3>
    {
        public int x, y, z;
        public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }

        public static IntVec3 Zero => new IntVec3(0, 0, 0);
        public static IntVec3 East => new IntVec3(1, 0, 0);
        public static IntVec3 Invalid => new IntVec3(-1000, -1000, -1000);
        public bool IsValid => y >= 0;
        public float LengthHorizontal => Mathf.Sqrt(x * x + z * z);
        public float DistanceTo(IntVec3 other) => (this - other).LengthHorizontal;
        public Vector3 ToVector3() => new Vector3(x, y, z);
        public Vector3 ToVector3Shifted() => new Vector3(x + 0.5f, y, z + 0.5f);

        public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static IntVec3 operator -(IntVec3 a, IntVec3 b) => new IntVec3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static IntVec3 operator *(IntVec3 a, int i) => new IntVec3(a.x * i, a.y * i, a.z * i);
        public static bool operator ==(IntVec3 a, IntVec3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(IntVec3 a, IntVec3 b) => !(a == b);
        public bool Equals(IntVec3 other) => this == other;
        public override bool Equals(object obj) => obj is IntVec3 o && this == o;
        public override int GetHashCode() => (x * 397) ^ (z * 7919) ^ y;
        public override string ToString() => "(" + x + ", " + y + ", " + z + ")";

        public static IntVec3 FromString(string s)
        {
            var parts = s.Trim('(', ')', ' ').Split(',');
            return new IntVec3(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]));
        }
    }

    public struct Rot4
    {
        public byte rotInt;
        public static Rot4 North => new Rot4 { rotInt = 0 };
        public static Rot4 Random => new Rot4 { rotInt = (byte)Rand.Range(0, 4) };
    }
}

namespace RimWorld
{
    using Verse;

    public class StatDef : Def
    {
        public float defaultBaseValue = 1f;
        public float minValue = -9999999f;
        public float maxValue = 9999999f;
        public Type workerClass = typeof(StatWorker);
        private StatWorker workerInt;

        public StatWorker Worker
        {
            get
            {
                if (workerInt == null)
                {
                    workerInt = (StatWorker)Activator.CreateInstance(workerClass);
                    workerInt.InitSetStat(this);
                }
                return workerInt;
            }
        }
    }

    public class StatModifier
    {
        public StatDef stat;
        public float value;

        public void LoadDataFromXmlCustom(XmlNode xmlRoot)
        {
            DirectXmlCrossRefLoader.RegisterObjectWantsCrossRef(this, "stat", xmlRoot.Name);
            value = float.Parse(xmlRoot.InnerText, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public class NeedDef : Def
    {
        public Type needClass;
        public float fallPerDay;
    }

    public class SkillDef : Def { }
    public class FleshTypeDef : Def { }
    public class RoomStatDef : Def { }
    public class ThoughtDef : Def { }
    public class XenotypeDef : Def { }
    public class FactionDef : Def { public bool isPlayer; }
    public class HediffCompProperties_GetsPermanent : HediffCompProperties
    {
        public HediffCompProperties_GetsPermanent() { compClass = typeof(HediffComp_GetsPermanent); }
    }

    public class TraitDegreeData
    {
        public string label;
        public string description;
        public int degree;
    }

    public class TraitDef : Def
    {
        public List<TraitDegreeData> degreeDatas = new List<TraitDegreeData>();
        public static TraitDef Named(string defName) => DefDatabase<TraitDef>.GetNamed(defName);
    }

    public class WorkGiverDef : Def
    {
        public Type giverClass;
        public WorkTypeDef workType;
        public int priorityInType;
        public string verb;
        public string gerund;
        private WorkGiver workerInt;

        public WorkGiver Worker
        {
            get
            {
                if (workerInt == null)
                {
                    workerInt = (WorkGiver)Activator.CreateInstance(giverClass);
                    workerInt.def = this;
                }
                return workerInt;
            }
        }
    }

    public class CompProperties_Rottable : CompProperties
    {
        public CompProperties_Rottable() { compClass = typeof(CompRottable); }
    }

    public class CompProperties_Power : CompProperties
    {
        public CompProperties_Power() { compClass = typeof(CompPowerTrader); }
    }

    [DefOf] public static class StatDefOf
    {
        public static StatDef MaxHitPoints, Beauty, MeleeDamageFactor, MoveSpeed, InjuryHealingFactor, GlobalLearningFactor,
            Flammability, IncomingDamageFactor, ArmorRating_Blunt, ArmorRating_Sharp, ArmorRating_Heat, MeleeDodgeChance,
            MeleeHitChance, PsychicSensitivity, PainShockThreshold, MentalBreakThreshold, CarryingCapacity, WorkSpeedGlobal,
            ImmunityGainSpeed, StaggerDurationFactor, RestFallRateFactor, JoyFallRateFactor, ShootingAccuracyPawn,
            MedicalSurgerySuccessChance, MedicalTendQuality, NegotiationAbility, ComfyTemperatureMin, ComfyTemperatureMax;
    }

    [DefOf] public static class PawnCapacityDefOf
    {
        public static PawnCapacityDef Consciousness, Moving, Manipulation, Talking, Sight, Hearing, Breathing, BloodFiltration, BloodPumping;
    }

    [DefOf] public static class HediffDefOf
    {
        public static HediffDef MissingBodyPart, BloodLoss, AlcoholHigh, Hangover, Anesthetic;
    }

    [DefOf] public static class DamageDefOf { public static DamageDef Cut, Blunt, Bomb, Burn; }
    [DefOf] public static class BodyPartTagDefOf { public static BodyPartTagDef MovingLimbCore, ConsciousnessSource; }
    [DefOf] public static class FleckDefOf { public static FleckDef ShotFlash, DustPuff, Smoke, MicroSparks; }
    [DefOf] public static class MentalStateDefOf { public static MentalStateDef Berserk; }
    [DefOf] public static class MessageTypeDefOf { public static MessageTypeDef PositiveEvent, NegativeEvent, NeutralEvent, RejectInput; }
    [DefOf] public static class NeedDefOf { public static NeedDef Food, Rest, Mood; }
    [DefOf] public static class PawnKindDefOf { public static PawnKindDef Colonist; }
    [DefOf] public static class RoomStatDefOf { public static RoomStatDef Impressiveness, Cleanliness, Space, Beauty; }
    [DefOf] public static class SkillDefOf { public static SkillDef Melee; }
    [DefOf] public static class ThoughtDefOf { public static ThoughtDef DebugBad, WitnessedDeathAlly; }
    [DefOf] public static class FactionDefOf { public static FactionDef PlayerColony, Pirate; }
    [DefOf] public static class ThingDefOf { public static ThingDef Human; }
    [DefOf] public static class XenotypeDefOf { public static XenotypeDef Baseliner; }
}

namespace Verse.AI.Group
{
    /// <summary>Stand-in marker: the mod imports this namespace but uses nothing from it.</summary>
    internal static class GroupNamespace { }
}

namespace Verse.Sound
{
    /// <summary>Stand-in marker: the mod imports this namespace but uses nothing from it.</summary>
    internal static class SoundNamespace { }
}
