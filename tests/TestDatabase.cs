using FinworkService.Model;
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// DataServer is static and every test shares its one database, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackEnd.Tests
{
    /// <summary>
    /// The database the tests make: Finwork/Dati/Finwork.mdb in a temp folder, with the Master table
    /// of Master.sql. DataServer reads its connection string once, from swdataserver.ini beside the
    /// executable (here the test host), so the ini is there only while it is read.
    /// </summary>
    static class TestDatabase
    {
        public static readonly string FinworkFolder = Path.Combine(Path.GetTempPath(), "finwork-tests-" + Guid.NewGuid().ToString("N"), "Finwork");
        public static readonly string DbFile = Path.Combine(FinworkFolder, "Dati", "Finwork.mdb");

        static TestDatabase()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DbFile));
            // SQLite takes an empty file for an empty database.
            File.WriteAllBytes(DbFile, new byte[0]);
            var ini = Path.Combine(Application.StartupPath, "swdataserver.ini");
            File.WriteAllText(ini, "[DataBase]\nNome=Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + DbFile + "\n");
            try
            {
                Assert.Equal(DbFile, DataServer.GetDbPath());
            }
            finally
            {
                File.Delete(ini);
            }
            Assert.True(DataServer.EseguiComando(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Master.sql"))));
        }

        public static void SetMaster(string nomeInstallazione, TimeSpan oraBackup)
        {
            Assert.True(DataServer.EseguiComando("DELETE FROM Master"));
            Assert.Equal(0, DataServer.Insert("Master", new[] { "NomeInstallazione", "OraBackup" },
                new object[] { nomeInstallazione, new DateTime(1899, 12, 30) + oraBackup }, false));
        }

        public static void Eventually(Func<bool> condition)
        {
            for (var i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(200);
            Assert.True(condition());
        }
    }
}
