/*
 * Stand-in for the game's job system: jobs, the job queue, the job tracker that starts a driver
 * and ticks its toils, toils with their complete modes, fail conditions and finish actions, and
 * reservations. Going to a thing reaches its cell at once; there is no pathfinding.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Verse.AI
{
    public enum TargetIndex
    {
        None,
        A,
        B,
        C
    }

    public enum PathEndMode
    {
        None,
        OnCell,
        Touch,
        InteractionCell
    }

    public enum Danger
    {
        None,
        Some,
        Deadly
    }

    public enum JobTag
    {
        NoTag,
        Misc
    }

    public enum JobCondition
    {
        Ongoing,
        Succeeded,
        Incompletable,
        InterruptForced
    }

    public enum ToilCompleteMode
    {
        Undefined,
        Instant,
        Delay,
        Never
    }

    public struct LocalTargetInfo
    {
        public Thing Thing;
        public IntVec3 Cell;

        /// <summary>
        /// Cell is copied from the thing when the target is made, so it does not follow the thing
        /// if it moves; the game's Cell reads the thing's position each time it is asked.
        /// </summary>
        public static implicit operator LocalTargetInfo(Thing t) => new LocalTargetInfo { Thing = t, Cell = t?.Position ?? default };
    }

    public class ReservationLayerDef : Def
    {
    }

    public class Job
    {
        public JobDef def;
        public LocalTargetInfo targetA;
        public bool playerForced;

        /// <summary>
        /// Only target A is kept in this stub; B and C always give an empty target, where the game
        /// returns the job's second and third targets.
        /// </summary>
        public LocalTargetInfo GetTarget(TargetIndex ind) => ind == TargetIndex.A ? targetA : default;

        public override string ToString() => def.defName + " " + targetA.Thing;
    }

    public static class JobMaker
    {
        public static Job MakeJob(JobDef def, LocalTargetInfo targetA) => new Job { def = def, targetA = targetA };
    }

    public class QueuedJob
    {
        public Job job;
        public JobTag? tag;
    }

    public class JobQueue : IEnumerable<QueuedJob>
    {
        private readonly List<QueuedJob> jobs = new List<QueuedJob>();

        public int Count => jobs.Count;

        public void EnqueueLast(Job j, JobTag? tag = null) => jobs.Add(new QueuedJob { job = j, tag = tag });

        public QueuedJob Dequeue()
        {
            QueuedJob first = jobs[0];
            jobs.RemoveAt(0);
            return first;
        }

        public IEnumerator<QueuedJob> GetEnumerator() => jobs.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Pawn_JobTracker
    {
        private readonly Pawn pawn;
        public Job curJob;
        public JobDriver curDriver;
        public JobQueue jobQueue = new JobQueue();

        public Pawn_JobTracker(Pawn pawn)
        {
            this.pawn = pawn;
        }

        /// <summary>Ends the current job and starts this one at once.</summary>
        public bool TryTakeOrderedJob(Job job, JobTag? tag = JobTag.Misc, bool requestQueueing = false)
        {
            if (requestQueueing)
            {
                jobQueue.EnqueueLast(job, tag);
                return true;
            }

            // Unlike the game, this stub neither marks the job playerForced nor clears jobs
            // already queued before starting this one.
            curDriver?.EndJobWith(JobCondition.InterruptForced);
            StartJob(job);
            return curJob == job;
        }

        private void StartJob(Job job)
        {
            JobDriver driver = (JobDriver)Activator.CreateInstance(job.def.driverClass);
            driver.pawn = pawn;
            driver.job = job;
            curJob = job;
            curDriver = driver;
            if (!driver.TryMakePreToilReservations(true))
            {
                driver.EndJobWith(JobCondition.Incompletable);
                return;
            }

            driver.Notify_Starting();
            driver.SetupToils();
            driver.ReadyForNextToil();
        }

        internal void Notify_JobEnded(JobDriver driver)
        {
            if (curDriver != driver)
            {
                return;
            }

            pawn.Map?.reservationManager.ReleaseClaimedBy(pawn, driver.job);
            curJob = null;
            curDriver = null;
            if (jobQueue.Count > 0)
            {
                StartJob(jobQueue.Dequeue().job);
            }
        }

        public void JobTrackerTick() => curDriver?.DriverTick();
    }

    public interface IJobEndable
    {
        void AddFailCondition(Func<bool> condition);
    }

    /// <summary>
    /// This stub's toil has no per-tick action and no end conditions; only its init action,
    /// complete mode, duration, fail conditions and finish actions take effect.
    /// </summary>
    public class Toil : IJobEndable
    {
        public Pawn actor;
        public string debugName;
        public Action initAction;
        public ToilCompleteMode defaultCompleteMode = ToilCompleteMode.Instant;
        public int defaultDuration;
        public List<Func<bool>> failConditions = new List<Func<bool>>();
        public List<Action> finishActions = new List<Action>();

        public void AddFailCondition(Func<bool> condition) => failConditions.Add(condition);

        public void AddFinishAction(Action action) => finishActions.Add(action);
    }

    public static class ToilMaker
    {
        public static Toil MakeToil(string debugName = "") => new Toil { debugName = debugName };
    }

    public static class ToilEffects
    {
        /// <summary>No bar is drawn here.</summary>
        public static Toil WithProgressBarToilDelay(this Toil toil, TargetIndex ind, bool interpolateBetweenActorAndTarget = false, float offsetZ = -0.5f) => toil;
    }

    public static class ToilFailConditions
    {
        public static T FailOnDespawnedNullOrForbidden<T>(this T f, TargetIndex ind) where T : IJobEndable
        {
            Toil probe = f as Toil;
            JobDriver driver = f as JobDriver;
            // Only a null, destroyed or unspawned target fails the job here; the game also fails
            // it when the target is forbidden to the pawn.
            f.AddFailCondition(() =>
            {
                Thing thing = (driver?.job ?? probe.actor.jobs.curJob).GetTarget(ind).Thing;
                return thing == null || thing.Destroyed || !thing.Spawned;
            });
            return f;
        }

        /// <summary>Nothing burns here, so there is no condition to add.</summary>
        public static T FailOnBurningImmobile<T>(this T f, TargetIndex ind) where T : IJobEndable => f;
    }

    public static class Toils_Goto
    {
        public static Toil GotoThing(TargetIndex ind, PathEndMode peMode)
        {
            Toil toil = ToilMaker.MakeToil("GotoThing");
            toil.initAction = () =>
            {
                Thing thing = toil.actor.jobs.curJob.GetTarget(ind).Thing;
                // Every mode but InteractionCell puts the pawn on the thing's own cell, where the
                // game's Touch path stops beside the thing.
                toil.actor.Position = peMode == PathEndMode.InteractionCell ? thing.InteractionCell : thing.Position;
            };
            return toil;
        }
    }

    public abstract class JobDriver : IExposable, IJobEndable
    {
        public Pawn pawn;
        public Job job;
        private List<Toil> toils = new List<Toil>();
        private readonly List<Func<bool>> failConditions = new List<Func<bool>>();
        private int curToilIndex = -1;
        private int ticksLeftThisToil;
        private bool ended;

        public Toil CurToil => curToilIndex >= 0 && curToilIndex < toils.Count ? toils[curToilIndex] : null;

        public virtual void ExposeData()
        {
        }

        public abstract bool TryMakePreToilReservations(bool errorOnFailed);

        public virtual void Notify_Starting()
        {
        }

        protected abstract IEnumerable<Toil> MakeNewToils();

        public void AddFailCondition(Func<bool> condition) => failConditions.Add(condition);

        public void SetupToils()
        {
            toils = MakeNewToils().ToList();
            toils.ForEach(t => t.actor = pawn);
        }

        /// <summary>Ends the current toil and starts the next; instant toils end at once.</summary>
        public void ReadyForNextToil()
        {
            while (!ended)
            {
                CurToil?.finishActions.ForEach(a => a());
                curToilIndex++;
                Toil toil = CurToil;
                if (toil == null)
                {
                    EndJobWith(JobCondition.Succeeded);
                    return;
                }

                toil.initAction?.Invoke();
                if (ended || CheckFail())
                {
                    return;
                }

                ticksLeftThisToil = toil.defaultDuration;
                if (toil.defaultCompleteMode != ToilCompleteMode.Instant && !(toil.defaultCompleteMode == ToilCompleteMode.Delay && ticksLeftThisToil <= 0))
                {
                    return;
                }
            }
        }

        public void DriverTick()
        {
            if (ended || CheckFail())
            {
                return;
            }

            if (CurToil.defaultCompleteMode == ToilCompleteMode.Delay && --ticksLeftThisToil <= 0)
            {
                ReadyForNextToil();
            }
        }

        private bool CheckFail()
        {
            if (failConditions.Concat(CurToil?.failConditions ?? Enumerable.Empty<Func<bool>>()).Any(c => c()))
            {
                EndJobWith(JobCondition.Incompletable);
                return true;
            }

            return false;
        }

        public void EndJobWith(JobCondition condition)
        {
            if (ended)
            {
                return;
            }

            ended = true;
            pawn.jobs.Notify_JobEnded(this);
        }
    }

    public class ReservationManager
    {
        private readonly List<(Pawn claimant, Thing target, Job job)> reservations = new List<(Pawn, Thing, Job)>();

        public Pawn FirstReserverOf(LocalTargetInfo target) => reservations.FirstOrDefault(r => r.target == target.Thing).claimant;

        public bool CanReserve(Pawn claimant, LocalTargetInfo target)
        {
            Pawn holder = FirstReserverOf(target);
            return holder == null || holder == claimant;
        }

        public bool Reserve(Pawn claimant, Job job, LocalTargetInfo target, bool errorOnFailed)
        {
            if (!CanReserve(claimant, target))
            {
                if (errorOnFailed)
                {
                    Log.Error(claimant + " could not reserve " + target.Thing + ": reserved by " + FirstReserverOf(target));
                }

                return false;
            }

            reservations.Add((claimant, target.Thing, job));
            return true;
        }

        public void ReleaseClaimedBy(Pawn claimant, Job job) => reservations.RemoveAll(r => r.claimant == claimant && r.job == job);
    }

    public static class ReservationUtility
    {
        /// <summary>
        /// Reaching here only means both are spawned on the same map; path end mode, danger,
        /// maxPawns, stackCount, layer and ignoreOtherReservations are ignored, and any reservation
        /// by another pawn blocks, where the game allows up to maxPawns claimants.
        /// </summary>
        public static bool CanReserveAndReach(this Pawn p, LocalTargetInfo target, PathEndMode peMode, Danger maxDanger, int maxPawns = 1, int stackCount = -1, ReservationLayerDef layer = null, bool ignoreOtherReservations = false) =>
            p.Spawned && target.Thing != null && target.Thing.Map == p.Map && p.Map.reservationManager.CanReserve(p, target);

        public static bool Reserve(this Pawn p, LocalTargetInfo target, Job job, int maxPawns = 1, int stackCount = -1, ReservationLayerDef layer = null, bool errorOnFailed = true) =>
            p.Map.reservationManager.Reserve(p, job, target, errorOnFailed);
    }
}
