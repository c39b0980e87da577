/*
 * Wraps a Quartz scheduler with helpers keyed by name and group. Each job and its trigger share
 * the same name and group, which is how later calls find a job's trigger. The creating methods
 * skip a job that already exists and start the scheduler on first use, one with a repeating
 * interval and one with a daily time. The reschedule methods swap an existing job's trigger for a
 * new one.
 */
using Quartz;
using Quartz.Impl.Matchers;
using Serilog;
using System;
using System.CodeDom;
using System.Threading.Tasks;

namespace FinworkService.Support
{
    public interface IJobHelpers
    {
        Task StartScheduler();
        Task StopScheduler();
        Task CreateAndStartJobAsync<T>(string name, string group, int interval, bool startNow) where T : class, IJob;
        Task StopJobAsync(string name, string group);
        Task CreateScheduledJobAsync<T>(string name, string group, int Hour, int Minute, bool RandomMinute) where T : class, IJob;
        Task PauseJobAsync(string name, string group);
        Task ResumeJobAsync(string name, string group);
        Task<TriggerState> GetTriggerState(string name, string group);
        Task<bool> RescheduleTrigger(string name, string group);
        Task<bool> RescheduleTriggerOrario(string name, string group, TimeSpan Orario);
    }

    public class JobHelpers : IJobHelpers
    {
        private IScheduler _scheduler;
        private ILogger _log;

        public JobHelpers(IScheduler scheduler, ILogger log)
        {
            _scheduler = scheduler;
            _log = log;
        }

        /// <summary>
        /// Interval is in seconds and repeats forever. When startNow is false the first run is one
        /// interval away: interval 300 first fires in five minutes, then every 300 seconds.
        /// </summary>
        public async Task CreateAndStartJobAsync<T>(string name, string group, int interval, bool startNow) where T : class, IJob
        {
            bool exists = await _scheduler.CheckExists(new JobKey(name, group));
            if (exists)
                return;

            var job = JobBuilder.Create<T>()
                .WithIdentity(name, group)
                .Build();

            var tb = TriggerBuilder.Create();
            if (startNow)
                tb = tb.StartNow();
            else
                tb = tb.StartAt(DateTime.Now.AddSeconds(interval));


            var trigger = tb.WithSimpleSchedule(x =>
                {
                    x.WithIntervalInSeconds(interval)
                    .RepeatForever();
                })
                .WithIdentity(name, group)
                .Build();

            if (!_scheduler.IsStarted)
                await _scheduler.Start();

            await _scheduler.ScheduleJob(job, trigger);
        }

        /// <summary>
        /// Fires once a day at Hour:Minute; with RandomMinute the minute is drawn from 0 to 59, so
        /// Hour 2 gives a run between 02:00 and 02:59. An existing job is left untouched, so a
        /// changed time must go through RescheduleTriggerOrario.
        /// </summary>
        public async Task CreateScheduledJobAsync<T>(string name, string group, int Hour, int Minute, bool RandomMinute) where T : class, IJob
        {
            // Without this check, ScheduleJob would throw for a job key already registered.
            bool exists = await _scheduler.CheckExists(new JobKey(name, group));
            if (exists)
                return;

            var rnd = new Random();
            var min = (RandomMinute) ? rnd.Next(60) : Minute;

            var trigger = TriggerBuilder.Create()
                .WithDailyTimeIntervalSchedule(s => s
                .WithIntervalInHours(24)
                .OnEveryDay()
                .StartingDailyAt(TimeOfDay.HourAndMinuteOfDay(Hour, min)))                
                .WithIdentity(name, group).Build();
            
            var job = JobBuilder.Create<T>()
            .WithIdentity(name, group)
            .Build();

            if (!_scheduler.IsStarted)
                await _scheduler.Start();

            await _scheduler.ScheduleJob(job, trigger);
        }

        /// <summary>
        /// Deleting the job also removes its triggers.
        /// </summary>
        public async Task StopJobAsync(string name, string group)
        {
            await _scheduler.DeleteJob(new JobKey(name, group));
        }

        public async Task PauseJobAsync(string name, string group)
        {
            await _scheduler.PauseJob(new JobKey(name, group));
        }

        public async Task ResumeJobAsync(string name, string group)
        {
            await _scheduler.ResumeJob(new JobKey(name, group));
        }

        public async Task StartScheduler()
        {
            await _scheduler.Start();
        }

        /// <summary>
        /// Standby stops triggers from firing but keeps jobs and triggers registered;
        /// StartScheduler resumes firing.
        /// </summary>
        public async Task StopScheduler()
        {
            await _scheduler.Standby();
        }

        /// <summary>
        /// Quartz reports None when no trigger has this key.
        /// </summary>
        public async Task<TriggerState> GetTriggerState(string name, string group)
        {
            var triggerKey = new TriggerKey(name, group);

            return await _scheduler.GetTriggerState(triggerKey);
        }

        /// <summary>
        /// Replaces the trigger with a rebuilt copy that has the same key and schedule. Returns
        /// false after logging on failure, including when no trigger has that key.
        /// </summary>
        public async Task<bool> RescheduleTrigger(string name, string group)
        {
            try
            {
                var oldTrigger = await _scheduler.GetTrigger(new TriggerKey(name, group));
                var newTrigger = oldTrigger.GetTriggerBuilder().Build();

                await _scheduler.RescheduleJob(oldTrigger.Key, newTrigger);

                return true;
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Impossibile rischedulare il lavoro, trigger: " + name);
                return false;
            }
        }

        /// <summary>
        /// Swaps the job's trigger for a daily one at Orario's hours and minutes, ignoring seconds;
        /// 02:45:30 fires daily at 02:45. Returns false after logging on failure, including when no
        /// trigger has that key.
        /// </summary>
        public async Task<bool> RescheduleTriggerOrario(string name, string group, TimeSpan Orario)
        {
            try
            {
                var oldTrigger = await _scheduler.GetTrigger(new TriggerKey(name, group));

                // The new trigger keeps the name and group, so later lookups by them find it.
                var newTrigger = TriggerBuilder.Create()
                .WithDailyTimeIntervalSchedule(s => s
                .WithIntervalInHours(24)
                .OnEveryDay()
                .StartingDailyAt(TimeOfDay.HourAndMinuteOfDay(Orario.Hours, Orario.Minutes)))
                .WithIdentity(name, group).Build();

                await _scheduler.RescheduleJob(oldTrigger.Key, newTrigger);

                return true;
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Impossibile rischedulare il lavoro, trigger: " + name);
                return false;
            }
        }
    }
}
