/*
 * Runs the service's Quartz jobs end to end. The StartedService fixture builds one container, sets
 * Master, starts FinworkSvc and waits for the job "backup"/"finwork"; all tests in the class share
 * it, and the scheduler is shut down after the last one. The tests check that the next backup
 * falls at OraBackup, that a triggered backup uploads the gzipped database to the "finwork" blob
 * container of the local storage emulator only when an installation name is set, that a failed
 * upload is logged, that each started.txt marker moves the backup, and that Start throws when
 * scheduling fails.
 */
using Autofac;
using FinworkService;
using FinworkService.Repository;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Blob;
using Quartz;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The service as Program joins it, started once on the test database: FinworkSvc.Start
    /// schedules the backup and watches for the marker.
    /// </summary>
    public sealed class StartedService : IDisposable
    {
        public readonly IContainer Container = Program.BuildContainer();
        public IScheduler Scheduler => Container.Resolve<IScheduler>();

        public StartedService()
        {
            TestDatabase.SetMaster("Studio", new TimeSpan(2, 30, 0));
            Container.Resolve<FinworkSvc>().Start();
            // Start can return before the job exists, so the fixture polls for it: at most 100
            // tries 200 ms apart, about 20 seconds.
            TestDatabase.Eventually(() => Scheduler.CheckExists(new JobKey("backup", "finwork")).Result);
        }

        public void Dispose()
        {
            Scheduler.Shutdown().Wait();
            Container.Dispose();
        }
    }

    public class ServiceJobsTests : IClassFixture<StartedService>
    {
        readonly IScheduler _scheduler;
        /// <summary>
        /// The development storage account points at the local storage emulator, which must be
        /// running for these tests.
        /// </summary>
        readonly CloudBlobContainer _blobs = CloudStorageAccount.DevelopmentStorageAccount.CreateCloudBlobClient().GetContainerReference("finwork");

        public ServiceJobsTests(StartedService service)
        {
            _scheduler = service.Scheduler;
            // Empties the container before each test so earlier uploads don't show up; OfType
            // skips virtual directories.
            foreach (var blob in _blobs.ListBlobs().OfType<CloudBlockBlob>())
                blob.Delete();
        }

        /// <summary>
        /// The next fire time converted from UTC to local time of day; for OraBackup 02:30 it reads
        /// 02:30:00. Value throws if the trigger has no next fire time.
        /// </summary>
        TimeSpan NextBackup() => _scheduler.GetTrigger(new TriggerKey("backup", "finwork")).Result
            .GetNextFireTimeUtc().Value.ToLocalTime().TimeOfDay;

        [Fact]
        public void StartSchedulesTheBackupAtOraBackup()
        {
            // The time the fixture set, or the one a marker test moved it to.
            var oraBackup = new FinworkService.Repository.LocalDBSvc(Serilog.Log.Logger).GetOrarioBackup();
            Assert.True(_scheduler.CheckExists(new JobKey("backup", "finwork")).Result);
            // Only the time of day is compared, not the date the trigger will next fire.
            Assert.Equal(oraBackup, NextBackup());
        }

        [Fact]
        public async Task BackupUploadsTheGzippedDatabaseOnlyWithAnInstallationName()
        {
            // The backup works in a tmp folder beside the database and removes it when done.
            var tmpFolder = Path.Combine(Path.GetDirectoryName(TestDatabase.DbFile), "tmp");
            TestDatabase.SetMaster("", new TimeSpan(2, 30, 0));
            await _scheduler.TriggerJob(new JobKey("backup", "finwork"));
            // With no installation name nothing is uploaded and there is nothing to poll for, so
            // the test sleeps a fixed 3 seconds before checking.
            Thread.Sleep(3000);
            Assert.Empty(_blobs.ListBlobs());

            TestDatabase.SetMaster("Studio", new TimeSpan(2, 30, 0));
            await _scheduler.TriggerJob(new JobKey("backup", "finwork"));
            // The blob is the installation name plus A on an even day of the month or B on an odd
            // one, then .gz: on the 14th it is StudioA.gz.
            var blob = _blobs.GetBlockBlobReference("Studio" + (DateTime.Now.Day % 2 == 0 ? "A" : "B") + ".gz");
            // Waits for both the upload and the removal of tmp, so the backup has fully finished.
            TestDatabase.Eventually(() => blob.Exists() && !Directory.Exists(tmpFolder));

            Assert.Equal("application/gzip", blob.Properties.ContentType);
            using (var unzipped = new MemoryStream())
            {
                using (var gzip = new GZipStream(blob.OpenRead(), CompressionMode.Decompress))
                    gzip.CopyTo(unzipped);
                // The decompressed blob must match the database file byte for byte.
                Assert.Equal(File.ReadAllBytes(TestDatabase.DbFile), unzipped.ToArray());
            }
        }

        [Fact]
        public void StartFailsWhenTheBackupCannotBeScheduled()
        {
            using (var container = Program.BuildContainer())
            {
                // Shutting down this container's own scheduler makes the service's scheduling
                // throw, and Start lets the SchedulerException out.
                container.Resolve<IScheduler>().Shutdown().Wait();
                Assert.Throws<SchedulerException>(() => container.Resolve<FinworkSvc>().Start());
            }
        }

        /// <summary>
        /// A Serilog sink that keeps every event in the list so the test can inspect them.
        /// </summary>
        class Collected : List<LogEvent>, ILogEventSink
        {
            public void Emit(LogEvent logEvent) => Add(logEvent);
        }

        [Fact]
        public async Task AFailedUploadIsLogged()
        {
            var logged = new Collected();
            // Only BackupSvc writes to the collecting logger; LocalDBSvc logs to the global
            // logger, so its events are not counted.
            var backup = new BackupSvc(new LoggerConfiguration().WriteTo.Sink(logged).CreateLogger(), new LocalDBSvc(Log.Logger));
            // Deleting the container makes the upload fail.
            _blobs.Delete();
            try
            {
                // EseguiBackupAsync must complete without throwing; the failure shows up only in
                // the log.
                await backup.EseguiBackupAsync();
            }
            finally
            {
                // CreateIfNotExists can throw StorageException for a while after a delete, so it
                // is retried until the container exists again for the other tests.
                TestDatabase.Eventually(() => { try { _blobs.CreateIfNotExists(); return true; } catch (StorageException) { return false; } });
            }
            // Exactly one event is expected: an Error that carries the StorageException.
            var error = Assert.Single(logged);
            Assert.Equal(LogEventLevel.Error, error.Level);
            Assert.IsType<StorageException>(error.Exception);
        }

        [Fact]
        public void EachMarkerMovesTheBackupToTheNewOraBackup()
        {
            var marker = Path.Combine(TestDatabase.FinworkFolder, "started.txt");
            // Two markers in a row show that each one is acted on, not just the first.
            foreach (var oraBackup in new[] { new TimeSpan(3, 15, 0), new TimeSpan(4, 45, 0) })
            {
                TestDatabase.SetMaster("Studio", oraBackup);
                // Mono's managed watcher polls: the marker comes back only after it has seen it go.
                Thread.Sleep(2000);
                File.WriteAllText(marker, "");
                // The service removes the marker and reschedules from the new OraBackup; the test
                // waits for both.
                TestDatabase.Eventually(() => !File.Exists(marker) && NextBackup() == oraBackup);
            }
        }
    }
}
