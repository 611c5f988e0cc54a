// Stand-in for the game's Verse.AI, not the game: only what the mod and the example use.
using System.Collections.Generic;

namespace Verse.AI
{
    public class JobDef { public string defName; }

    public class Job
    {
        public JobDef def;
        public Thing targetA;
        public bool forceSleep, playerForced;
    }

    public static class JobMaker
    {
        public static Job MakeJob(JobDef def, Thing targetA = null) => new Job { def = def, targetA = targetA };
    }

    public enum JobCondition { None, InterruptForced }

    public class Pawn_JobTracker
    {
        private Pawn pawn;
        public Job curJob;
        public List<Job> jobQueue = new List<Job>();

        public Pawn_JobTracker(Pawn pawn) { this.pawn = pawn; }

        /// <summary>
        /// This stub only replaces curJob and ignores the end condition, while the game's StartJob
        /// first ends the current job and then sets up its driver.
        /// </summary>
        public void StartJob(Job newJob, JobCondition lastJobEndCondition = JobCondition.None) { curJob = newJob; }

        public void EndCurrentJob(JobCondition condition, bool startNewJob = true, bool canReturnToPool = true) { curJob = null; }

        public void StopAll() { curJob = null; ClearQueuedJobs(); }

        public void ClearQueuedJobs() { jobQueue.Clear(); }
    }
}
