/*
 * Quartz job that hands each run to the backup service and awaits it. That service logs and
 * catches its own errors, so a run does not fail here.
 */
using FinworkService.Repository;
using Quartz;
using System;
using System.Threading.Tasks;

namespace FinworkService.Jobs
{
    public class BackupJob : IJob
    {
        IBackupSvc _backupSvc;

        public BackupJob(IBackupSvc backupSvc)
        {
            _backupSvc = backupSvc;
        }

        public async Task Execute(IJobExecutionContext context)
        {
            await _backupSvc.EseguiBackupAsync();
        }
    }
}
