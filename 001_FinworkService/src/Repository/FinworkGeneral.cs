/*
 * Watches for a started.txt marker in the parent of the database's folder. Each time the marker is
 * created, it rereads the backup time and moves the backup trigger if the time differs from the
 * last one seen. Init must run once at startup: it deletes any old marker so only new creations
 * raise the event. Each handled event deletes the marker again so the next creation is noticed.
 */
using FinworkService.Model;
using FinworkService.Support;
using System;
using System.IO;

namespace FinworkService.Repository
{
    public interface IFinworkGeneral
    {
        void Init();
    }

    public class FinworkGeneral : IFinworkGeneral
    {
        TimeSpan _orarioBackup;
        ILocalDBSvc _localDBSvc;
        IJobHelpers _jobHelpers;
        FileSystemWatcher _watcher;

        public FinworkGeneral(ILocalDBSvc localDBSvc, IJobHelpers jobHelpers)
        {
            _localDBSvc = localDBSvc;
            _jobHelpers = jobHelpers;
        }

        public void Init()
        {
            _orarioBackup = _localDBSvc.GetOrarioBackup();


            // For a database at C:\app\data\db.mdb the marker path is C:\app\started.txt.
            var markerFolder = new DirectoryInfo(Path.GetDirectoryName(DataServer.GetDbPath())).Parent.FullName + "\\";
            try
            {
                File.Delete(markerFolder + "started.txt");
            }
            catch (Exception ex)
            {
                
            }



            // The field keeps the watcher alive as long as the service.
            _watcher = new FileSystemWatcher
            {
                Path = markerFolder,
                Filter = "started.txt"
            };

            _watcher.Created += OnFinworkPartito;
            _watcher.EnableRaisingEvents = true;            
        }

        /// <summary>
        /// Raised on a thread-pool thread; it compares against the time stored by Init or the
        /// previous event.
        /// </summary>
        private void OnFinworkPartito(object source, FileSystemEventArgs e)
        {
            //controllo se l'orario è cambiato
            var orario = _localDBSvc.GetOrarioBackup();
            
            if(_orarioBackup != orario)
            {
                _orarioBackup = orario;
                _jobHelpers.RescheduleTriggerOrario("backup", "finwork", orario);
            }


            try
            {
                File.Delete(new DirectoryInfo(Path.GetDirectoryName(DataServer.GetDbPath())).Parent.FullName + "\\started.txt");
            }
            catch (Exception ex)
            {
            }
        }
    }
}
