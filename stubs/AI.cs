// Stand-in of the game (RimWorld/Verse) for running the mod here: minds, stances, jobs, toils, work givers and melee.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using UnityEngine;

namespace Verse.AI
{
    public class Pawn_MindState : IExposable
    {
        public Pawn pawn;
        public MentalStateHandler mentalStateHandler;

        public Pawn_MindState(Pawn pawn)
        {
            this.pawn = pawn;
            mentalStateHandler = new MentalStateHandler(pawn);
        }

        public bool IsIdle => !pawn.Downed && pawn.jobs?.curJob == null;

        public void ExposeData() => mentalStateHandler.ExposeData();
    }

    public class MentalStateHandler
    {
        private Pawn pawn;
        private MentalStateDef curStateDef;

        public MentalStateHandler(Pawn pawn) { this.pawn = pawn; }

        public MentalStateDef CurStateDef => curStateDef;
        public bool InMentalState => curStateDef != null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryStartMentalState(MentalStateDef stateDef, string reason = null, bool forced = false, bool forceWake = false, bool causedByMood = false, Pawn otherPawn = null)
        {
            // Only death or a state already running blocks a start here, and only the def is kept.
            // Unless forced, the game also asks the state's worker whether the state can occur,
            // and it builds a MentalState object.
            if (pawn.Dead || InMentalState) return false;
            curStateDef = stateDef;
            Log.Message("[mental] " + pawn.LabelShort + " starts " + stateDef.defName + (reason != null ? " (" + reason + ")" : ""));
            return true;
        }

        public void Reset()
        {
            if (curStateDef != null) Log.Message("[mental] " + pawn.LabelShort + " recovers from " + curStateDef.defName);
            curStateDef = null;
        }

        public void ExposeData() => Scribe_Defs.Look(ref curStateDef, "curState");
    }

    public enum PathEndMode { None, OnCell, Touch, InteractionCell }
    public enum TargetIndex { None, A, B, C }
    public enum JobCondition { None, Ongoing, Succeeded, Incompletable, InterruptForced, InterruptOptional, Errored }
    public enum JobTag { Misc, DraftedOrder }
    public enum ToilCompleteMode { Undefined, Instant, PatherArrival, Delay, Never }

    public class Job
    {
        public JobDef def;
        public LocalTargetInfo targetA;
        public bool playerForced;

        /// <summary>
        /// Only target A is stored, so B and C give Invalid here, unlike the game's Job, which
        /// keeps all three.
        /// </summary>
        public LocalTargetInfo GetTarget(TargetIndex ind) => ind == TargetIndex.A ? targetA : LocalTargetInfo.Invalid;
        public override string ToString() => def.defName + " " + targetA;
    }

    public static class JobMaker
    {
        public static Job MakeJob(JobDef def, LocalTargetInfo targetA) => new Job { def = def, targetA = targetA };
    }

    public class Toil
    {
        public Pawn actor;
        public Action initAction;
        public Action tickAction;
        public ToilCompleteMode defaultCompleteMode = ToilCompleteMode.Instant;
        public int defaultDuration;
        public bool handlingFacing;
    }

    public static class Toils_Goto
    {
        public static Toil GotoThing(TargetIndex ind, PathEndMode peMode)
        {
            var toil = new Toil { defaultCompleteMode = ToilCompleteMode.PatherArrival };
            toil.initAction = () =>
            {
                var target = toil.actor.jobs.curJob.GetTarget(ind);
                var dest = peMode == PathEndMode.InteractionCell && target.HasThing && target.Thing.def.hasInteractionCell
                    ? target.Thing.InteractionCell : target.Cell;
                toil.actor.pather.StartPath(dest);
            };
            return toil;
        }
    }

    public abstract class JobDriver
    {
        public Pawn pawn;
        public Job job;
        private List<Toil> toils;
        private int curToilIndex = -1;
        private int ticksLeftThisToil;
        private readonly List<Func<bool>> failConditions = new List<Func<bool>>();

        public Toil CurToil => curToilIndex >= 0 && curToilIndex < toils.Count ? toils[curToilIndex] : null;

        public abstract bool TryMakePreToilReservations(bool errorOnFailed);
        protected abstract IEnumerable<Toil> MakeNewToils();

        public void AddFailCondition(Func<bool> condition) => failConditions.Add(condition);

        public void SetupToils()
        {
            toils = MakeNewToils().ToList();
            foreach (var toil in toils) toil.actor = pawn;
            ReadyForNextToil();
        }

        public void ReadyForNextToil()
        {
            while (pawn.jobs.curDriver == this)
            {
                curToilIndex++;
                var toil = CurToil;
                if (toil == null)
                {
                    pawn.jobs.EndCurrentJob(JobCondition.Succeeded);
                    return;
                }
                ticksLeftThisToil = toil.defaultDuration;
                toil.initAction?.Invoke();
                if (toil.defaultCompleteMode != ToilCompleteMode.Instant) return;
            }
        }

        public void DriverTick()
        {
            if (failConditions.Any(f => f()))
            {
                pawn.jobs.EndCurrentJob(JobCondition.Incompletable);
                return;
            }
            var toil = CurToil;
            if (toil == null) return;
            toil.tickAction?.Invoke();
            if (pawn.jobs.curDriver != this) return;
            if (toil.defaultCompleteMode == ToilCompleteMode.PatherArrival && !pawn.pather.Moving) ReadyForNextToil();
            else if (toil.defaultCompleteMode == ToilCompleteMode.Delay && --ticksLeftThisToil <= 0) ReadyForNextToil();
        }
    }

    public static class ToilFailConditions
    {
        public static JobDriver FailOnDespawnedOrNull(this JobDriver f, TargetIndex ind)
        {
            f.AddFailCondition(() =>
            {
                var target = f.job.GetTarget(ind);
                return target.HasThing ? !target.Thing.Spawned : !target.IsValid;
            });
            return f;
        }
    }

    public class Pawn_JobTracker
    {
        private readonly Pawn pawn;
        public Job curJob;
        public JobDriver curDriver;

        public Pawn_JobTracker(Pawn pawn) { this.pawn = pawn; }

        public void StartJob(Job job)
        {
            EndCurrentJob(JobCondition.InterruptForced, false);
            var driver = (JobDriver)Activator.CreateInstance(job.def.driverClass);
            driver.pawn = pawn;
            driver.job = job;
            if (!driver.TryMakePreToilReservations(true))
            {
                Log.Message("[job] " + pawn.LabelShort + " could not reserve for " + job);
                return;
            }
            curJob = job;
            curDriver = driver;
            Log.Message("[job] " + pawn.LabelShort + " starts " + job);
            driver.SetupToils();
        }

        public bool TryTakeOrderedJob(Job job, JobTag? tag = JobTag.Misc, bool requestQueueing = false)
        {
            // The tag and requestQueueing are ignored, so the job always replaces the current one
            // at once. The game can queue an ordered job instead.
            job.playerForced = true;
            StartJob(job);
            return curJob == job;
        }

        public void EndCurrentJob(JobCondition condition, bool startNewJob = true, bool canReturnToPool = true)
        {
            // startNewJob and canReturnToPool are ignored, so the pawn stays jobless until its
            // next work check. The game looks for a new job at once when startNewJob is true.
            if (curJob == null) return;
            Log.Message("[job] " + pawn.LabelShort + " ends " + curJob + ": " + condition);
            pawn.Map?.reservationManager.ReleaseAllClaimedBy(pawn);
            pawn.pather?.StopDead();
            curJob = null;
            curDriver = null;
        }

        public void JobTrackerTick()
        {
            if (curDriver != null)
            {
                curDriver.DriverTick();
                return;
            }
            if (!pawn.Drafted && !pawn.Downed && !pawn.InMentalState && pawn.Faction == Faction.OfPlayer && pawn.IsHashIntervalTick(60))
                TryFindWork();
        }

        /// <summary>The idle pawn's think step: the first work giver, by priority, that has a job on a thing.</summary>
        private void TryFindWork()
        {
            // Ranks every work giver by priorityInType alone, across all work types and regardless
            // of the pawn's work settings. The game goes through work types in the pawn's priority
            // order.
            foreach (var giverDef in DefDatabase<WorkGiverDef>.AllDefs.OrderByDescending(d => d.priorityInType))
            {
                if (!(giverDef.Worker is WorkGiver_Scanner scanner)) continue;
                foreach (var thing in pawn.Map.listerThings.ThingsMatching(scanner.PotentialWorkThingRequest).ToList())
                {
                    if (!scanner.HasJobOnThing(pawn, thing)) continue;
                    var job = scanner.JobOnThing(pawn, thing);
                    if (job == null) continue;
                    StartJob(job);
                    return;
                }
            }
        }
    }

    public class Pawn_PathFollower
    {
        private readonly Pawn pawn;
        private IntVec3 destination;
        public bool Moving;

        public Pawn_PathFollower(Pawn pawn) { this.pawn = pawn; }

        public void StartPath(IntVec3 dest)
        {
            destination = dest;
            Moving = pawn.Position != dest;
        }

        public void StopDead() => Moving = false;

        /// <summary>One cell a tick, straight toward the destination.</summary>
        public void PatherTick()
        {
            if (!Moving) return;
            // There is no pathfinding, and move speed and walls are ignored, unlike the game's
            // pather. From (0,0,0) to (3,0,1) the pawn steps to (1,0,1), then (2,0,1), then
            // (3,0,1).
            var diff = destination - pawn.Position;
            pawn.Position += new IntVec3(Math.Sign(diff.x), 0, Math.Sign(diff.z));
            if (pawn.Position == destination) Moving = false;
        }
    }

    public static class ReservationUtility
    {
        /// <summary>
        /// maxPawns is ignored and a thing holds one claimant. The game lets up to maxPawns pawns
        /// reserve the same target.
        /// </summary>
        public static bool CanReserve(this Pawn p, LocalTargetInfo target, int maxPawns = 1) =>
            !target.HasThing || p.Map == null || p.Map.reservationManager.CanReserve(p, target.Thing);

        public static bool Reserve(this Pawn p, LocalTargetInfo target, Job job, int maxPawns = 1, int stackCount = -1, ReservationLayerDef layer = null, bool errorOnFailed = true)
        {
            if (!target.HasThing) return true;
            if (!p.CanReserve(target))
            {
                if (errorOnFailed) Log.Error(p.LabelShort + " could not reserve " + target.Thing.LabelShort);
                return false;
            }
            p.Map.reservationManager.Reserve(p, target.Thing);
            return true;
        }
    }
}

namespace Verse
{
    public class ReservationManager
    {
        private readonly Dictionary<Thing, Pawn> claims = new Dictionary<Thing, Pawn>();
        public bool CanReserve(Pawn claimant, Thing target) => !claims.TryGetValue(target, out var holder) || holder == claimant;
        public void Reserve(Pawn claimant, Thing target) => claims[target] = claimant;

        public void ReleaseAllClaimedBy(Pawn claimant)
        {
            if (claimant == null) return;
            foreach (var key in claims.Where(kv => kv.Value == claimant).Select(kv => kv.Key).ToList()) claims.Remove(key);
        }
    }

    public abstract class Stance { }
    public class Stance_Mobile : Stance { }
    public class Stance_Busy : Stance { }
    public class Stance_Warmup : Stance_Busy { }
    public class Stance_Cooldown : Stance_Busy { }

    public class StaggerHandler
    {
        public int staggerTicksLeft;
        public float staggerMoveSpeedFactor = 1f;
        public bool Staggered => staggerTicksLeft > 0;

        public void StaggerFor(int ticks, float moveSpeedFactor = 0.17f)
        {
            staggerTicksLeft = Math.Max(staggerTicksLeft, ticks);
            staggerMoveSpeedFactor = moveSpeedFactor;
        }
    }

    public class StunHandler
    {
        public int stunTicksLeft;
        public bool Stunned => stunTicksLeft > 0;
        public void StunFor(int ticks, Thing instigator, bool addBattleLog = true, bool showMote = true) => stunTicksLeft = Math.Max(stunTicksLeft, ticks);
    }

    public class Pawn_StanceTracker
    {
        private readonly Pawn pawn;
        public Stance curStance = new Stance_Mobile();
        public readonly StaggerHandler stagger = new StaggerHandler();
        public readonly StunHandler stunner = new StunHandler();

        public Pawn_StanceTracker(Pawn pawn) { this.pawn = pawn; }

        public void CancelBusyStanceSoft()
        {
            if (curStance is Stance_Busy) curStance = new Stance_Mobile();
        }

        public void StanceTrackerTick()
        {
            if (stagger.staggerTicksLeft > 0) stagger.staggerTicksLeft--;
            if (stunner.stunTicksLeft > 0) stunner.stunTicksLeft--;
            // A cooldown ends on the pawn's next 60-tick hash interval, not after the verb's
            // cooldown time as in the game.
            if (curStance is Stance_Cooldown && pawn.IsHashIntervalTick(60)) curStance = new Stance_Mobile();
        }
    }

    public class Pawn_MeleeVerbs
    {
        private readonly Verb_MeleeAttack verb;
        public Pawn_MeleeVerbs(Pawn pawn) { verb = new Verb_MeleeAttack { caster = pawn }; }
        public bool TryMeleeAttack(Thing target) => verb.TryStartCastOn(target);
    }

    public class Verb_MeleeAttack
    {
        public Thing caster;
        protected LocalTargetInfo currentTarget;

        public Pawn CasterPawn => caster as Pawn;

        public bool TryStartCastOn(LocalTargetInfo target)
        {
            if (!target.HasThing || CasterPawn.Position.DistanceTo(target.Thing.Position) > 1.5f) return false;
            currentTarget = target;
            bool hit = TryCastShot();
            CasterPawn.stances.curStance = new Stance_Cooldown();
            return hit;
        }

        /// <summary>One swing: a hit roll, the target's dodge, then blunt damage scaled by the melee damage factor.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected bool TryCastShot()
        {
            var target = currentTarget.Thing;
            if (!Rand.Chance(CasterPawn.GetStatValue(StatDefOf.MeleeHitChance)) || Rand.Chance(GetDodgeChance(currentTarget)))
            {
                Log.Message("[melee] " + CasterPawn.LabelShort + " misses " + target.LabelShort);
                return false;
            }
            // Uses a fixed base of 9 blunt damage. The game takes the amount and damage type from
            // the verb's tool.
            float amount = 9f * CasterPawn.GetStatValue(StatDefOf.MeleeDamageFactor);
            target.TakeDamage(new DamageInfo(DamageDefOf.Blunt, amount, 0f, -1f, CasterPawn));
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private float GetDodgeChance(LocalTargetInfo target)
        {
            return target.Thing is Pawn pawn && !pawn.Downed ? pawn.GetStatValue(StatDefOf.MeleeDodgeChance) : 0f;
        }
    }
}

namespace RimWorld
{
    using Verse;
    using Verse.AI;

    public abstract class WorkGiver
    {
        public WorkGiverDef def;
    }

    public abstract class WorkGiver_Scanner : WorkGiver
    {
        public virtual ThingRequest PotentialWorkThingRequest => ThingRequest.ForGroup(ThingRequestGroup.Undefined);
        public virtual PathEndMode PathEndMode => PathEndMode.Touch;
        public virtual bool HasJobOnThing(Pawn pawn, Thing t, bool forced = false) => false;
        public virtual Job JobOnThing(Pawn pawn, Thing t, bool forced = false) => null;
    }
}
