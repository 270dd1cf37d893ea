// Stand-in of the game (RimWorld/Verse) for running the mod here: pawns and their trackers, generation and drawing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using UnityEngine;
using Verse.AI;

namespace Verse
{
    public class Pawn : ThingWithComps
    {
        public PawnKindDef kindDef;
        private Name nameInt;
        public Pawn_HealthTracker health;
        public Pawn_SkillTracker skills;
        public Pawn_NeedsTracker needs;
        public Pawn_StoryTracker story;
        public Pawn_GeneTracker genes;
        public Pawn_MindState mindState;
        public Pawn_StanceTracker stances;
        public Pawn_DraftController drafter;
        public Pawn_JobTracker jobs;
        public Pawn_PathFollower pather;
        public Pawn_MeleeVerbs meleeVerbs;
        public PawnRenderer renderer;
        public WorkTags disabledWorkTags;
        internal Corpse corpse;

        public Name Name { get => nameInt; set => nameInt = value; }
        public override string LabelShort => nameInt?.ToStringShort ?? kindDef?.label ?? def.label;
        public RaceProperties RaceProps => def.race;
        public bool Dead => health.Dead;
        public bool Downed => health.Downed;
        public bool Drafted => drafter != null && drafter.Drafted;
        public Job CurJob => jobs?.curJob;
        public bool InMentalState => mindState?.mentalStateHandler.InMentalState ?? false;
        public Corpse Corpse => corpse;
        /// <summary>
        /// BodySize and HealthScale use only the race's base values in this stub, while the game
        /// multiplies each by a factor from the pawn's current life stage.
        /// </summary>
        public float BodySize => RaceProps.baseBodySize;
        public float HealthScale => RaceProps.baseHealthScale;
        /// <summary>
        /// One map-wide value stands in for the pawn's temperature, with 21 when there is no map,
        /// while the game reads the temperature of the pawn's cell or of whatever holds it.
        /// </summary>
        public float AmbientTemperature => Map?.temperature ?? 21f;
        public bool WorkTagIsDisabled(WorkTags w) => (disabledWorkTags & w) != 0;

        /// <summary>Creates the trackers a pawn of this race has.</summary>
        public void InitTrackers()
        {
            if (health == null) health = new Pawn_HealthTracker(this);
            if (mindState == null) mindState = new Pawn_MindState(this);
            if (stances == null) stances = new Pawn_StanceTracker(this);
            if (jobs == null) jobs = new Pawn_JobTracker(this);
            if (pather == null) pather = new Pawn_PathFollower(this);
            if (meleeVerbs == null) meleeVerbs = new Pawn_MeleeVerbs(this);
            if (renderer == null) renderer = new PawnRenderer(this);
            if (!RaceProps.Humanlike) return;
            if (skills == null) skills = new Pawn_SkillTracker(this);
            if (needs == null) needs = new Pawn_NeedsTracker(this);
            if (story == null) story = new Pawn_StoryTracker(this);
            if (genes == null) genes = new Pawn_GeneTracker();
            if (drafter == null) drafter = new Pawn_DraftController(this);
        }

        public override void Tick()
        {
            if (Dead) return;
            health.HealthTick();
            if (Dead || !Spawned) return;
            stances.StanceTrackerTick();
            pather.PatherTick();
            jobs.JobTrackerTick();
            if (this.IsHashIntervalTick(150)) needs?.NeedsTrackerTick();
        }

        public IEnumerable<Gizmo> GetGizmos()
        {
            if (drafter != null && Faction == Faction.OfPlayer)
                yield return new Command_Toggle
                {
                    defaultLabel = "征召",
                    isActive = () => drafter.Drafted,
                    toggleAction = () => drafter.Drafted = !drafter.Drafted
                };
            foreach (var gizmo in health.GetGizmos()) yield return gizmo;
        }

        /// <summary>
        /// resetTweenedPos is ignored in this stub, unlike the game, which resets the pawn's drawn
        /// position to its cell when the argument is true.
        /// </summary>
        public void Notify_Teleported(bool endCurrentJob = true, bool resetTweenedPos = true)
        {
            pather.StopDead();
            if (endCurrentJob) jobs.EndCurrentJob(JobCondition.InterruptForced);
        }

        public override void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            jobs?.EndCurrentJob(JobCondition.InterruptForced, false);
            pather?.StopDead();
            base.DeSpawn(mode);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            base.Destroy(mode);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Kill(DamageInfo? dinfo = null, Hediff exactCulprit = null)
        {
            if (Dead) return;
            var map = Map;
            var pos = Position;
            health.SetDead();
            jobs.EndCurrentJob(JobCondition.Errored, false);
            if (drafter != null) drafter.Drafted = false;
            if (map != null)
            {
                DeSpawn();
                corpse = (Corpse)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Corpse_" + def.defName));
                corpse.InnerPawn = this;
                GenSpawn.Spawn(corpse, pos, map);
            }
            Log.Message("[death] " + LabelShort + " died");
            PawnDiedOrDownedThoughtsUtility.TryGiveThoughts(this, dinfo, PawnDiedOrDownedThoughtsKind.Died);
            foreach (var hediff in health.hediffSet.hediffs.ToList()) hediff.Notify_PawnKilled();
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Defs.Look(ref kindDef, "kindDef");
            Scribe_Deep.Look(ref nameInt, "name");
            Scribe_Values.Look(ref disabledWorkTags, "disabledWorkTags");
            Scribe_Deep.Look(ref health, "healthTracker", this);
            Scribe_Deep.Look(ref skills, "skills", this);
            Scribe_Deep.Look(ref needs, "needs", this);
            Scribe_Deep.Look(ref story, "story", this);
            Scribe_Deep.Look(ref genes, "genes");
            Scribe_Deep.Look(ref drafter, "drafter", this);
            Scribe_Deep.Look(ref mindState, "mindState", this);
            if (Scribe.mode == LoadSaveMode.LoadingVars) InitTrackers();
        }
    }

    public static class PawnGenerator
    {
        private static readonly string[] Names = { "李寻", "张远", "王岳", "赵铁", "陈锋", "刘川", "周山", "吴刚", "郑义", "孙武" };

        /// <summary>
        /// For humanlike pawns this stub sets a name from a fixed list, skill levels from 0 to 8,
        /// random hair, body and head, and the baseline xenotype, and every pawn gets its race and
        /// faction. The game's generator also sets backstories, traits, age, apparel and more.
        /// </summary>
        public static Pawn GeneratePawn(PawnKindDef kindDef, Faction faction = null)
        {
            var pawn = (Pawn)ThingMaker.MakeThing(kindDef.race);
            pawn.kindDef = kindDef;
            pawn.InitTrackers();
            pawn.SetFaction(faction);
            if (pawn.RaceProps.Humanlike)
            {
                pawn.Name = new NameSingle(Names.RandomElement());
                foreach (var skill in pawn.skills.skills) skill.Level = Rand.RangeInclusive(0, 8);
                pawn.story.hairDef = DefDatabase<HairDef>.AllDefs.RandomElement();
                pawn.story.bodyType = DefDatabase<BodyTypeDef>.AllDefs.RandomElement();
                pawn.story.headType = DefDatabase<HeadTypeDef>.AllDefs.RandomElement();
                pawn.genes.SetXenotype(XenotypeDefOf.Baseliner);
            }
            return pawn;
        }
    }

    public class Pawn_DraftController : IExposable
    {
        private readonly Pawn pawn;
        private bool draftedInt;

        public Pawn_DraftController(Pawn pawn) { this.pawn = pawn; }

        public bool Drafted
        {
            get => draftedInt;
            set
            {
                if (value == draftedInt) return;
                draftedInt = value;
                pawn.jobs?.EndCurrentJob(JobCondition.InterruptForced, false);
                Log.Message("[draft] " + pawn.LabelShort + (value ? " drafted" : " undrafted"));
            }
        }

        public void ExposeData() => Scribe_Values.Look(ref draftedInt, "drafted");
    }

    public class Pawn_GeneTracker : IExposable
    {
        private XenotypeDef xenotype;
        public XenotypeDef Xenotype => xenotype;
        public void SetXenotype(XenotypeDef def) => xenotype = def;
        public void ExposeData() => Scribe_Defs.Look(ref xenotype, "xenotype");
    }

    public struct PawnDrawParms
    {
        public Pawn pawn;
    }

    public class PawnRenderNode
    {
        public string name;
        public Material material;
        public PawnRenderNodeWorker Worker = new PawnRenderNodeWorker();
    }

    public class PawnRenderNodeWorker
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual Material GetFinalizedMaterial(PawnRenderNode node, PawnDrawParms parms)
        {
            return node.material;
        }
    }

    /// <summary>Draws a pawn as a list of lines (one per body node and the shadow), since the stand-in has no renderer.</summary>
    public class PawnRenderer
    {
        private Pawn pawn;
        private readonly List<PawnRenderNode> nodes;
        private List<string> frame;

        public PawnRenderer(Pawn pawn)
        {
            this.pawn = pawn;
            nodes = new[] { "Body", "Head", "Hair" }.Select(n => new PawnRenderNode { name = n, material = new Material(n) }).ToList();
        }

        public List<string> RenderPawnAt(Vector3 drawLoc)
        {
            frame = new List<string>();
            var parms = new PawnDrawParms { pawn = pawn };
            foreach (var node in nodes)
            {
                var mat = node.Worker.GetFinalizedMaterial(node, parms);
                frame.Add(node.name + " " + mat.name + (mat.invisible ? " (invisible)" : "") + " " + mat.color);
            }
            RenderShadowOnlyAt(drawLoc);
            return frame;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RenderShadowOnlyAt(Vector3 drawLoc)
        {
            frame?.Add("Shadow at " + drawLoc);
        }
    }
}

namespace RimWorld
{
    using Verse;

    public class SkillRecord : IExposable
    {
        private Pawn pawn;
        public SkillDef def;
        private int levelInt;
        public float xpSinceLastLevel;

        public SkillRecord(Pawn pawn) { this.pawn = pawn; }
        public SkillRecord(Pawn pawn, SkillDef def) : this(pawn) { this.def = def; }

        public int Level { get => levelInt; set => levelInt = Mathf.Clamp(value, 0, 20); }
        /// <summary>
        /// This is always false in this stub, while in the game a skill is permanently disabled
        /// when the pawn's disabled work types cover it.
        /// </summary>
        public bool PermanentlyDisabled => false;
        /// <summary>
        /// The cost rises in a straight line here, by 500 per level, so level 4 needs 3000, while
        /// the game takes this amount from a curve.
        /// </summary>
        public float XpRequiredForLevelUp => 1000f + levelInt * 500f;

        /// <summary>
        /// Negative xp only lowers xpSinceLastLevel here and never takes away a level. Passion and
        /// the daily learning cap play no part either, unlike the game.
        /// </summary>
        public void Learn(float xp)
        {
            xpSinceLastLevel += xp * pawn.GetStatValue(StatDefOf.GlobalLearningFactor);
            while (levelInt < 20 && xpSinceLastLevel >= XpRequiredForLevelUp)
            {
                xpSinceLastLevel -= XpRequiredForLevelUp;
                levelInt++;
                Log.Message("[skill] " + pawn.LabelShort + " " + def.defName + " -> " + levelInt);
            }
        }

        public void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref levelInt, "level");
            Scribe_Values.Look(ref xpSinceLastLevel, "xpSinceLastLevel");
        }
    }

    public class Pawn_SkillTracker : IExposable
    {
        private readonly Pawn pawn;
        public List<SkillRecord> skills;

        public Pawn_SkillTracker(Pawn pawn)
        {
            this.pawn = pawn;
            skills = DefDatabase<SkillDef>.AllDefs.Select(d => new SkillRecord(pawn, d)).ToList();
        }

        public SkillRecord GetSkill(SkillDef def) => skills.FirstOrDefault(s => s.def == def);
        /// <summary>
        /// direct is ignored in this stub. In the game it makes the xp count without the pawn's
        /// learning-rate factors.
        /// </summary>
        public void Learn(SkillDef sDef, float xp, bool direct = false) => GetSkill(sDef)?.Learn(xp);

        public void ExposeData() => Scribe_Collections.Look(ref skills, "skills", LookMode.Deep, pawn);
    }

    public class Need : IExposable
    {
        public NeedDef def;
        protected Pawn pawn;
        protected float curLevelInt;

        public Need(Pawn pawn) { this.pawn = pawn; }

        public virtual float MaxLevel => 1f;
        public virtual float CurLevel { get => curLevelInt; set => curLevelInt = Mathf.Clamp(value, 0f, MaxLevel); }
        public float CurLevelPercentage => CurLevel / MaxLevel;

        protected virtual bool IsFrozen => pawn.Dead;

        public virtual void NeedInterval()
        {
            if (!IsFrozen) CurLevel -= def.fallPerDay * 150f / 60000f;
        }

        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref curLevelInt, "curLevel");
        }
    }

    public enum HungerCategory { Fed, Hungry, UrgentlyHungry, Starving }
    public enum RestCategory { Rested, Tired, VeryTired, Exhausted }

    public class Need_Food : Need
    {
        public Need_Food(Pawn pawn) : base(pawn) { }

        public override float MaxLevel => pawn.BodySize;

        public HungerCategory CurCategory
        {
            get
            {
                if (CurLevelPercentage <= 0f) return HungerCategory.Starving;
                if (CurLevelPercentage < 0.125f) return HungerCategory.UrgentlyHungry;
                return CurLevelPercentage < 0.25f ? HungerCategory.Hungry : HungerCategory.Fed;
            }
        }
    }

    public class Need_Rest : Need
    {
        public Need_Rest(Pawn pawn) : base(pawn) { }

        public RestCategory CurCategory
        {
            get
            {
                if (CurLevel < 0.01f) return RestCategory.Exhausted;
                if (CurLevel < 0.14f) return RestCategory.VeryTired;
                return CurLevel < 0.28f ? RestCategory.Tired : RestCategory.Rested;
            }
        }
    }

    public class Need_Mood : Need
    {
        public ThoughtHandler thoughts;
        public Need_Mood(Pawn pawn) : base(pawn) { thoughts = new ThoughtHandler(pawn); }
        /// <summary>
        /// Mood never changes in this stub, while in the game it moves toward a level set by the
        /// pawn's thoughts.
        /// </summary>
        public override void NeedInterval() { }
    }

    public class ThoughtHandler
    {
        public readonly MemoryThoughtHandler memories;
        public ThoughtHandler(Pawn pawn) { memories = new MemoryThoughtHandler(pawn); }
    }

    public class MemoryThoughtHandler
    {
        private readonly Pawn pawn;
        public readonly List<ThoughtDef> Memories = new List<ThoughtDef>();

        public MemoryThoughtHandler(Pawn pawn) { this.pawn = pawn; }

        /// <summary>
        /// otherPawn is ignored, and the same def can pile up without limit in this stub. The game
        /// stores a memory thought tied to the other pawn and limits how many of one kind stack.
        /// </summary>
        public void TryGainMemory(ThoughtDef def, Pawn otherPawn = null)
        {
            Memories.Add(def);
            Log.Message("[thought] " + pawn.LabelShort + " gains " + def.defName);
        }
    }

    public class Pawn_NeedsTracker : IExposable
    {
        private readonly Pawn pawn;
        private List<Need> needs = new List<Need>();
        public Need_Food food;
        public Need_Rest rest;
        public Need_Mood mood;

        public Pawn_NeedsTracker(Pawn pawn)
        {
            this.pawn = pawn;
            // Every NeedDef becomes a need for every pawn that has a needs tracker, while the game
            // adds only the needs that apply to the pawn's race and state.
            foreach (var def in DefDatabase<NeedDef>.AllDefs)
            {
                var need = (Need)Activator.CreateInstance(def.needClass, pawn);
                need.def = def;
                need.CurLevel = def == NeedDefOf.Mood ? 0.5f : 0.8f * need.MaxLevel;
                needs.Add(need);
            }
            BindNeeds();
        }

        public List<Need> AllNeeds => needs;

        private void BindNeeds()
        {
            food = needs.OfType<Need_Food>().FirstOrDefault();
            rest = needs.OfType<Need_Rest>().FirstOrDefault();
            mood = needs.OfType<Need_Mood>().FirstOrDefault();
        }

        public void NeedsTrackerTick()
        {
            foreach (var need in needs) need.NeedInterval();
        }

        public void ExposeData()
        {
            Scribe_Collections.Look(ref needs, "needs", LookMode.Deep, pawn);
            if (Scribe.mode == LoadSaveMode.PostLoadInit) BindNeeds();
        }
    }

    public class Trait : IExposable
    {
        public TraitDef def;
        public int degree;
        public Trait() { }
        public Trait(TraitDef def, int degree = 0) { this.def = def; this.degree = degree; }

        public void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref degree, "degree");
        }
    }

    public class TraitSet : IExposable
    {
        public List<Trait> allTraits = new List<Trait>();
        public bool HasTrait(TraitDef tDef) => allTraits.Any(t => t.def == tDef);
        /// <summary>
        /// The trait is added with no check for duplicates or conflicting traits, which the game
        /// does check.
        /// </summary>
        public void GainTrait(Trait trait) => allTraits.Add(trait);
        public void ExposeData() => Scribe_Collections.Look(ref allTraits, "allTraits", LookMode.Deep);
    }

    public class Pawn_StoryTracker : IExposable
    {
        public TraitSet traits = new TraitSet();
        public HairDef hairDef;
        public BodyTypeDef bodyType;
        public HeadTypeDef headType;

        public Pawn_StoryTracker(Pawn pawn) { }

        public void ExposeData()
        {
            Scribe_Deep.Look(ref traits, "traits");
            Scribe_Defs.Look(ref hairDef, "hairDef");
            Scribe_Defs.Look(ref bodyType, "bodyType");
            Scribe_Defs.Look(ref headType, "headType");
        }
    }
}
