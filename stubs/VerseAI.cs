/*
 * A stand-in for the game's job system, not the game: jobs, toils and a driver that runs them one
 * tick at a time. There are no paths: a reachable target is reached at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;

namespace Verse.AI
{
    public enum JobCondition { None, Ongoing, Succeeded, Incompletable, InterruptForced }
    public enum TargetIndex { None, A, B }
    public enum PathEndMode { None, OnCell, Touch }
    public enum JobTag { NoTag, Misc }
    public enum ToilCompleteMode { Instant, Delay }

    public struct LocalTargetInfo
    {
        /// <summary>
        /// Holds only a thing, unlike RimWorld, where a target can also be a map cell.
        /// </summary>
        public Thing Thing;
        public static implicit operator LocalTargetInfo(Thing t) => new LocalTargetInfo { Thing = t };
    }

    public class Job
    {
        public JobDef def;
        public LocalTargetInfo targetA;
        public List<LocalTargetInfo> targetQueueB;
        public List<int> countQueue;

        /// <summary>
        /// Any index but A gives an empty target in this stub, unlike RimWorld, which returns
        /// targetB for B.
        /// </summary>
        public LocalTargetInfo GetTarget(TargetIndex ind) => ind == TargetIndex.A ? targetA : default;
    }

    public static class JobMaker
    {
        public static Job MakeJob(JobDef def, LocalTargetInfo targetA) => new Job { def = def, targetA = targetA };
    }

    public interface IJobEndable
    {
        Pawn GetActor();
        void AddEndCondition(Func<JobCondition> endCondition);
    }

    public class Toil : IJobEndable
    {
        public Pawn actor;
        public Action initAction;
        public ToilCompleteMode defaultCompleteMode = ToilCompleteMode.Instant;
        public int defaultDuration;
        public Func<SkillDef> activeSkill;
        public string debugName;
        public readonly List<Func<JobCondition>> endConditions = new List<Func<JobCondition>>();

        public Pawn GetActor() => actor;
        public void AddEndCondition(Func<JobCondition> endCondition) => endConditions.Add(endCondition);
    }

    public static class ToilMaker
    {
        public static Toil MakeToil(string debugName) => new Toil { debugName = debugName };
    }

    public static class Toils_General
    {
        /// <summary>
        /// The face argument is ignored in this stub, unlike RimWorld, which turns the pawn toward
        /// that target while it waits.
        /// </summary>
        public static Toil Wait(int ticks, TargetIndex face = TargetIndex.None)
            => new Toil { debugName = "Wait", defaultCompleteMode = ToilCompleteMode.Delay, defaultDuration = ticks };
    }

    public static class Toils_Goto
    {
        /// <summary>Arrives at once when the actor can reach the target; else the job ends incompletable.</summary>
        public static Toil GotoThing(TargetIndex ind, PathEndMode peMode)
        {
            Toil toil = ToilMaker.MakeToil("GotoThing");
            toil.initAction = () =>
            {
                if (!toil.actor.CanReach(toil.actor.jobs.curJob.GetTarget(ind).Thing, peMode, Danger.Deadly))
                    toil.actor.jobs.curDriver.EndJobWith(JobCondition.Incompletable);
            };
            return toil;
        }
    }

    public static class ToilExtensions
    {
        private static T FailOn<T>(this T f, Func<Thing, bool> fails, TargetIndex ind) where T : IJobEndable
        {
            f.AddEndCondition(() => fails(f.GetActor().jobs.curJob.GetTarget(ind).Thing) ? JobCondition.Incompletable : JobCondition.Ongoing);
            return f;
        }

        public static T FailOnDestroyedOrNull<T>(this T f, TargetIndex ind) where T : IJobEndable
            => f.FailOn(t => t.DestroyedOrNull(), ind);

        /// <summary>Nothing is forbidden here, so this fails on a missing or despawned target.</summary>
        public static T FailOnDespawnedNullOrForbidden<T>(this T f, TargetIndex ind) where T : IJobEndable
            => f.FailOn(t => t.DestroyedOrNull() || !t.Spawned, ind);

        /// <summary>Drawing only: there is no bar to draw here.</summary>
        public static Toil WithProgressBarToilDelay(this Toil toil, TargetIndex ind, bool interpolateBetweenActorAndTarget = false, float offsetZ = -0.5f)
            => toil;
    }

    public abstract class JobDriver : IJobEndable
    {
        public Pawn pawn;
        public Job job;
        public bool ended;
        private List<Toil> toils;
        private int curToilIndex = -1, ticksLeft;
        private readonly List<Func<JobCondition>> endConditions = new List<Func<JobCondition>>();

        public abstract bool TryMakePreToilReservations(bool errorOnFailed);
        protected abstract IEnumerable<Toil> MakeNewToils();

        public Pawn GetActor() => pawn;
        public void AddEndCondition(Func<JobCondition> endCondition) => endConditions.Add(endCondition);

        public void EndJobWith(JobCondition condition)
        {
            if (!ended) pawn.jobs.EndCurrentJob(condition);
        }

        public void SetupAndStart()
        {
            toils = MakeNewToils().ToList();
            foreach (Toil toil in toils) toil.actor = pawn;
            NextToil();
        }

        /// <summary>Starts toils until one lasts: a toil with no duration ends at once; after the last the job succeeds.</summary>
        private void NextToil()
        {
            while (!ended)
            {
                if (++curToilIndex >= toils.Count) { EndJobWith(JobCondition.Succeeded); return; }
                Toil toil = toils[curToilIndex];
                ticksLeft = toil.defaultDuration;
                toil.initAction?.Invoke();
                if (toil.defaultCompleteMode == ToilCompleteMode.Delay) return;
            }
        }

        public void DriverTick()
        {
            foreach (Func<JobCondition> endCondition in endConditions.Concat(toils[curToilIndex].endConditions))
            {
                JobCondition condition = endCondition();
                if (condition != JobCondition.Ongoing) { EndJobWith(condition); return; }
            }
            if (--ticksLeft <= 0) NextToil();
        }
    }

    public class Pawn_JobTracker
    {
        private readonly Pawn pawn;
        public Job curJob;
        public JobDriver curDriver;
        public JobCondition lastJobEndCondition;

        public Pawn_JobTracker(Pawn pawn) { this.pawn = pawn; }

        /// <summary>Ends the current job, then runs the new one through the driver its def names; a def with none is just held.</summary>
        public void StartJob(Job newJob, JobCondition lastJobEndCondition = JobCondition.None, object jobGiver = null,
            bool resumeCurJobAfterwards = false, bool cancelBusyStances = true)
        {
            if (curJob != null) EndCurrentJob(lastJobEndCondition);
            curJob = newJob;
            if (newJob.def.driverClass == null) return;
            curDriver = (JobDriver)Activator.CreateInstance(newJob.def.driverClass);
            curDriver.pawn = pawn;
            curDriver.job = newJob;
            if (curDriver.TryMakePreToilReservations(true)) curDriver.SetupAndStart();
            else curDriver.EndJobWith(JobCondition.Incompletable);
        }

        public bool TryTakeOrderedJob(Job job, JobTag tag = JobTag.Misc)
        {
            StartJob(job, JobCondition.InterruptForced);
            return true;
        }

        /// <summary>
        /// Afterwards the pawn is left with no job, unlike RimWorld, which by default looks for a
        /// new job once the current one ends.
        /// </summary>
        public void EndCurrentJob(JobCondition condition)
        {
            if (curDriver != null) curDriver.ended = true;
            lastJobEndCondition = condition;
            curJob = null;
            curDriver = null;
        }

        public void JobTrackerTick() => curDriver?.DriverTick();
    }
}
