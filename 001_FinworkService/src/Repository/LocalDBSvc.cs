/*
 * Reads settings from the first row of the Master table through DataServer: the installation name
 * and the daily backup time. Each call queries the table again. Any error, including an empty
 * table, is logged and replaced by a default: an empty name or midnight.
 */
using FinworkService.Model;
using Serilog;
using System;

namespace FinworkService.Repository
{
    public interface ILocalDBSvc
    {
        string GetNomeInstallazione();
        TimeSpan GetOrarioBackup();
    }

    public class LocalDBSvc : ILocalDBSvc
    {
        ILogger _log;

        public LocalDBSvc(ILogger logger)
        {
            _log = logger;

        }

        public string GetNomeInstallazione()
        {
            try
            {
                string NomeInstallazione = "";
                using (var tableMaster = DataServer.GetDataTable("SELECT * FROM Master"))
                {
                    NomeInstallazione = tableMaster.Rows[0]["NomeInstallazione"].ToString();
                }

                return NomeInstallazione;
            }
            catch(Exception ex)
            {
                _log.Error(ex, "Non è stato possibile leggere il nome dell'installazione");
                return "";
            }
        }

        public TimeSpan GetOrarioBackup()
        {
            try
            {
                TimeSpan orarioBackup = new TimeSpan(0, 0, 0);

                using (var tableMaster = DataServer.GetDataTable("SELECT * FROM Master"))
                {
                    // Only the hour and minute are kept, so a stored 02:45:30 becomes 02:45:00. A
                    // null value throws and falls back to midnight.
                    var value = Convert.ToDateTime(tableMaster.Rows[0]["OraBackup"]);
                    orarioBackup = new TimeSpan(value.Hour, value.Minute, 0);
                }

                return orarioBackup;
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Non è stato possibile leggere l'orario per il backup");
                return new TimeSpan(0, 0, 0);
            }

        }
    }
}
