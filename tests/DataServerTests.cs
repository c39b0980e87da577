/*
 * Tests the static DataServer against the one shared test database. Each test's constructor resets
 * Master to an empty installation name and a zero backup time, then drops and recreates a Clienti
 * table with an autoincrement Id, so every test starts from an empty table and expects new ids to
 * begin at 1. The tests cover Insert answering the new id, Update and Delete matching a numeric or
 * a text key, reads through GetRows and GetDataTable, explicit transactions, CloneRow, failures
 * answered as false or -1, and the LocalDBSvc that Program's container resolves reading the Master
 * row.
 */
using Autofac;
using FinworkService;
using FinworkService.Model;
using FinworkService.Repository;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Xunit;

namespace BackEnd.Tests
{
    public class DataServerTests
    {
        /// <summary>
        /// Mixes a bare column name with a bracket-quoted one; SQLite, like Jet, reads [Nome] as
        /// the column Nome, so both forms must reach the table.
        /// </summary>
        static readonly string[] Fields = { "Codice", "[Nome]" };

        public DataServerTests()
        {
            // The first call into TestDatabase runs its static constructor, which creates the
            // database file and the Master table before anything below touches them.
            TestDatabase.SetMaster("", TimeSpan.Zero);
            // IF EXISTS lets the very first test pass, when Clienti has not been made yet.
            Assert.True(DataServer.EseguiComando("DROP TABLE IF EXISTS Clienti"));
            Assert.True(DataServer.EseguiComando("CREATE TABLE Clienti (Id INTEGER PRIMARY KEY AUTOINCREMENT, Codice TEXT, Nome TEXT)"));
        }

        /// <summary>
        /// Renders the whole table as Id:Codice:Nome entries joined by commas and ordered by Id, so
        /// a state compares as one string: one row cloned to Id 7 reads "1:C1:Rossi,7:C7:Rossi",
        /// and an empty table reads "".
        /// </summary>
        static string Rows() => string.Join(",", DataServer.GetDataTable("SELECT * FROM Clienti ORDER BY Id").Rows
            .Cast<DataRow>().Select(r => $"{r["Id"]}:{r["Codice"]}:{r["Nome"]}"));

        [Fact]
        public void WritesAndReadsRows()
        {
            // With the last argument true, Insert answers the new Id (1, then 2);
            // TestDatabase.SetMaster passes false and gets 0.
            Assert.Equal(1, DataServer.Insert("Clienti", Fields, new object[] { "C1", "Rossi" }, true));
            Assert.Equal(2, DataServer.Insert("Clienti", Fields, new object[] { "C2", "Bianchi" }, true));
            // The key can be numeric (Id 1) or text (Codice "C2"), and only the matching row
            // changes.
            Assert.True(DataServer.Update("Clienti", new[] { "Nome" }, new object[] { "Verdi" }, "Id", 1));
            Assert.True(DataServer.Update("Clienti", new[] { "Nome" }, new object[] { "Neri" }, "Codice", "C2"));
            Assert.Equal(new[] { "C1 Verdi", "C2 Neri" },
                DataServer.GetRows("SELECT Codice, Nome FROM Clienti ORDER BY Id").Select(r => $"{r["Codice"]} {r["Nome"]}").ToArray());

            // Deleting Id 1 leaves only row 2; deleting by Codice then empties the table.
            Assert.True(DataServer.Delete("Clienti", "Id", 1));
            Assert.Equal("2:C2:Neri", Rows());
            Assert.True(DataServer.Delete("Clienti", "Codice", "C2"));
            Assert.Equal("", Rows());
        }

        [Fact]
        public void TransactionKeepsWhatIsCommittedAndNothingRolledBack()
        {
            DataServer.Insert("Clienti", Fields, new object[] { "C1", "Rossi" }, true);

            // The committed block keeps both its update and its new row (Id 2).
            Assert.True(DataServer.BeginTrans(IsolationLevel.Unspecified));
            Assert.True(DataServer.Update("Clienti", new[] { "Nome" }, new object[] { "Verdi" }, "Id", 1));
            Assert.Equal(2, DataServer.Insert("Clienti", Fields, new object[] { "C2", "Bianchi" }, true));
            Assert.True(DataServer.CommitTrans());
            Assert.Equal("1:C1:Verdi,2:C2:Bianchi", Rows());

            Assert.True(DataServer.BeginTrans(IsolationLevel.ReadCommitted));
            Assert.True(DataServer.Update("Clienti", new[] { "Nome" }, new object[] { "Gialli" }, "Codice", "C1"));
            // Inside the transaction the insert already answers its new id, 3, yet the rollback
            // removes it together with the change to Gialli.
            Assert.Equal(3, DataServer.Insert("Clienti", Fields, new object[] { "C3", "Neri" }, true));
            Assert.True(DataServer.RollbackTrans());
            Assert.Equal("1:C1:Verdi,2:C2:Bianchi", Rows());
            // No transaction is open after the rollback, so a commit answers false.
            Assert.False(DataServer.CommitTrans());

            // A connection held open across calls, without a transaction, still writes at once:
            // Blu is visible after CloseConnection.
            Assert.True(DataServer.OpenConnection());
            Assert.True(DataServer.Update("Clienti", new[] { "Nome" }, new object[] { "Blu" }, "Id", 2));
            Assert.True(DataServer.CloseConnection());
            Assert.Equal("1:C1:Verdi,2:C2:Blu", Rows());
        }

        [Fact]
        public void CloneRowCopiesARowUnderTheNewIdWithTheNewValues()
        {
            DataServer.Insert("Clienti", Fields, new object[] { "C1", "Rossi" }, true);

            // Copies row Id 1 to a new row with Id 7, replacing only the columns named in the
            // dictionary: Codice becomes C7 while Nome stays Rossi.
            Assert.True(DataServer.CloneRow("Clienti", "Id", 1, 7, new Dictionary<string, object> { ["Codice"] = "C7" }));
            Assert.Equal("1:C1:Rossi,7:C7:Rossi", Rows());
        }

        [Fact]
        public void FailuresAreReportedAsFalseOrMinusOne()
        {
            // A missing table gives false rather than an exception.
            Assert.False(DataServer.EseguiComando("DELETE FROM Mancante"));
            Assert.Equal(-1, DataServer.Insert("Mancante", Fields, new object[] { "C1", "Rossi" }, true));
            // An update that matches no row (Id 99) answers false, just as a failing one does.
            Assert.False(DataServer.Update("Clienti", new[] { "Nome" }, new object[] { "Verdi" }, "Id", 99));
        }

        [Fact]
        public void LocalDBSvcReadsMasterAndFallsBackWhenItIsEmpty()
        {
            // A fresh container for this test, disposed at the end of the using block.
            using (var container = Program.BuildContainer())
            {
                var localDb = container.Resolve<ILocalDBSvc>();
                // SetMaster stores OraBackup as the date 1899-12-30 plus the time, and the service
                // answers only the time, 2:30.
                TestDatabase.SetMaster("Studio", new TimeSpan(2, 30, 0));
                Assert.Equal("Studio", localDb.GetNomeInstallazione());
                Assert.Equal(new TimeSpan(2, 30, 0), localDb.GetOrarioBackup());

                // With no Master row, the name falls back to "" and the backup time to
                // TimeSpan.Zero.
                Assert.True(DataServer.EseguiComando("DELETE FROM Master"));
                Assert.Equal("", localDb.GetNomeInstallazione());
                Assert.Equal(TimeSpan.Zero, localDb.GetOrarioBackup());
            }
        }
    }
}
