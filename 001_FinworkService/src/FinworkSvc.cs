/*
 * Runs the service lifecycle. On start it reads the daily backup time from the local database and
 * registers the backup job at that hour and minute. It then has the general component watch for
 * its marker file. Stop does no work.
 */
using Autofac.Extras.Quartz;
using FinworkService.Repository;
using FinworkService.Support;
using Microsoft.Azure.Storage.Blob;
using System.IO.Compression;

namespace FinworkService
{
    public class FinworkSvc
    {
        IJobHelpers _jobHelpers;
        ILocalDBSvc _localDb;
        IFinworkGeneral _finworkGeneral;

        public FinworkSvc(IJobHelpers jobHelpers, ILocalDBSvc localDb, IFinworkGeneral finworkGeneral)
        {
            _jobHelpers = jobHelpers;
            _localDb = localDb;
            _finworkGeneral = finworkGeneral;
        }

        public void Start()
        {
            // Scheduling runs before Init, and both read the backup time; Init keeps its copy to
            // detect later changes.
            InitScheduler();
            _finworkGeneral.Init();
        }

        public void Stop()
        {
        }

        void InitScheduler()
        {
            var orarioBackup = _localDb.GetOrarioBackup();
            // Start waits for the job, so a scheduling failure is thrown to the service host.
            _jobHelpers.CreateScheduledJobAsync<Jobs.BackupJob>("backup", "finwork", orarioBackup.Hours, orarioBackup.Minutes, false).GetAwaiter().GetResult();
        }
    }
}
