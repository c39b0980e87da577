/*
 * Tests IJobHelpers on the Quartz scheduler that Program.BuildContainer registers, with a new
 * container for each test. Dispose shuts that scheduler down and then disposes the container. One
 * test creates the BackupJob under "interval"/"tests", creates it a second time, then pauses,
 * resumes and stops it; the other asks to reschedule a trigger that does not exist.
 */
using Autofac;
using FinworkService;
using FinworkService.Jobs;
using FinworkService.Support;
using Quartz;
using System;
using System.Threading.Tasks;
using Xunit;

namespace BackEnd.Tests
{
    public sealed class JobHelpersTests : IDisposable
    {
        readonly IContainer _container = Program.BuildContainer();
        /// <summary>
        /// Both properties resolve from the container on every read, so they must not be read after
        /// Dispose.
        /// </summary>
        IJobHelpers Helpers => _container.Resolve<IJobHelpers>();
        IScheduler Scheduler => _container.Resolve<IScheduler>();

        public void Dispose()
        {
            // Wait blocks until the scheduler has stopped, before the container it came from is
            // disposed.
            Scheduler.Shutdown().Wait();
            _container.Dispose();
        }

        [Fact]
        public async Task IntervalJobIsCreatedOncePausedResumedAndStopped()
        {
            await Helpers.CreateAndStartJobAsync<BackupJob>("interval", "tests", 3600, false);
            // A second create with the same key leaves the existing job alone: the trigger keeps
            // its 3600 seconds (one hour), not 60.
            await Helpers.CreateAndStartJobAsync<BackupJob>("interval", "tests", 60, true);

            var trigger = (ISimpleTrigger)await Scheduler.GetTrigger(new TriggerKey("interval", "tests"));
            Assert.Equal(TimeSpan.FromHours(1), trigger.RepeatInterval);
            Assert.True(Scheduler.IsStarted);

            await Helpers.PauseJobAsync("interval", "tests");
            Assert.Equal(TriggerState.Paused, await Helpers.GetTriggerState("interval", "tests"));
            await Helpers.ResumeJobAsync("interval", "tests");
            Assert.Equal(TriggerState.Normal, await Helpers.GetTriggerState("interval", "tests"));

            await Helpers.StopJobAsync("interval", "tests");
            Assert.False(await Scheduler.CheckExists(new JobKey("interval", "tests")));
            // Once the job is removed, its trigger reports None rather than throwing.
            Assert.Equal(TriggerState.None, await Helpers.GetTriggerState("interval", "tests"));
        }

        [Fact]
        public async Task RescheduleOfAMissingTriggerIsFalse()
        {
            // A missing trigger answers false instead of throwing.
            Assert.False(await Helpers.RescheduleTrigger("missing", "tests"));
        }
    }
}
