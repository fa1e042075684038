/*
 * Drives the data layer through DataBaseInit and its pda object, as the pages call it, against the
 * back-office server the harness runs, then reads that server's Store to check what arrived. xUnit
 * builds a new instance of the class for each test, so every test gets its own harness, started
 * with driver1 and pass1 in the constructor and disposed after that test. Tests that set up server
 * state reach into Store directly: faults, locks and edits to records, the last under Store.Sync.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using GarrozoAndroidConnection;
using Xunit;

namespace BelbeNia.Tests
{
    /// <summary>
    /// The data layer against the back-office stand-in, called as the pages call it.
    /// </summary>
    public class BackOfficeTests : IDisposable
    {
        readonly Harness harness = new Harness();

        public BackOfficeTests()
        {
            harness.Start("driver1", "pass1");
        }

        public void Dispose() => harness.Dispose();

        /// <summary>
        /// Calls AppRegister with the fixed registration key, user driver1 and this device's id.
        /// Only status is passed back to the caller; every other ref output is thrown away.
        /// </summary>
        static GarrozoDataAccess.pdaResult Register(string password, ref string status)
        {
            string version = "", company = "", database = "", login = "", email = "", error = "";
            double dbVersion = 0;
            return DataBaseInit.pda.AppRegister(ref version, ref dbVersion, "DEMO-KEY-0001", "driver1", password, DataBaseInit.DeviceId, ref company, ref database, ref status, ref login, ref email, ref error);
        }

        [Fact]
        public void RegisterAcceptsTheRightPasswordAndRefusesAWrongOne()
        {
            string status = "";
            // A wrong password still returns pda_SUCCESS, and the refusal shows only in status, so
            // a caller must read status as well as the result.
            Assert.Equal(GarrozoDataAccess.pdaResult.pda_SUCCESS, Register("wrong", ref status));
            Assert.Equal("Invalid User Name Or Password", status);
            Assert.Equal(GarrozoDataAccess.pdaResult.pda_SUCCESS, Register("pass1", ref status));
            Assert.Equal("Authenticated", status);
        }

        [Fact]
        public void CompletingALineSendsNotesDeletedItemsAndTheSignature()
        {
            // The Manifests tab loaded the manifest and its items when the app started.
            Assert.Equal(4, DataBaseInit.GetManifest_Local().Count);
            Assert.Equal(3, DataBaseInit.GetManifestLine_Local(3101).Count);

            Assert.True(DataBaseInit.UpdateManifestItem_Local("11", "Y"));
            // A fixed timestamp, so the CompletedDT stored on the server can be compared exactly.
            var when = new DateTime(2026, 12, 14, 10, 30, 0);
            Assert.True(DataBaseInit.UpdateManifestLine_External(2001, "Left at reception", new byte[] { 1, 2, 3 }, when, out string error));

            var line = harness.Server.Store.FindLine(2001);
            Assert.Equal("T", line.LineStatus);
            Assert.Equal("Left at reception", line.Notes);
            Assert.Equal(when, line.CompletedDT);
            Assert.Equal(new[] { 11 }, line.Items.Where(i => i.Deleted).Select(i => i.ItemId));
            // The signature bytes are saved as UploadDir/<registration key>/ManifestLineId<line
            // id>.png.
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(harness.Server.UploadDir, "DEMO-KEY-0001", "ManifestLineId2001.png")));
        }

        [Fact]
        public void ProcedureErrorsAreClassifiedAndWarningsLogged()
        {
            GarrozoDataCollection result = null;
            object[,] Update() => new object[,] { { "", "@update" }, { "", new DateTime(2000, 1, 1) } };
            var faults = harness.Server.Store.Faults;
            // Fault 55518 maps to pda_PERMSERROR, and 50000 maps to pda_SQLERROR. Only the second
            // is written to ErrorLog, since the log ends up holding that one entry, in the form
            // "<number> SQL Error - <procedure>: <message>".
            faults["app_CustomerList"] = new GarrozoServer.SqlFault(55518, "55518 - No rights to the customer list");
            Assert.Equal(GarrozoDataAccess.pdaResult.pda_PERMSERROR, DataBaseInit.pda.ExecStoredProc("app_CustomerList", Update(), ref result));
            faults["app_CustomerList"] = new GarrozoServer.SqlFault(50000, "Warning - the customer list is being rebuilt");
            Assert.Equal(GarrozoDataAccess.pdaResult.pda_SQLERROR, DataBaseInit.pda.ExecStoredProc("app_CustomerList", Update(), ref result));
            Assert.Equal(new[] { "50000 SQL Error - app_CustomerList: Warning - the customer list is being rebuilt" }, harness.Server.Store.ErrorLog);
        }

        [Fact]
        public void AJournalRowThatCannotBeStoredLeavesTheDatabaseWritable()
        {
            DataTable journals = null;
            Assert.True(DataBaseInit.GetJournalsExternal(ref journals, 101, -1, 1));
            // Blanking CompId in the second row makes StoreJournal_Local fail. The fetch and the
            // count of two rows that follow show the failure leaves the local database usable.
            journals.Rows[1]["CompId"] = DBNull.Value;
            Assert.False(DataBaseInit.StoreJournal_Local(journals));
            Assert.True(DataBaseInit.GetJournalsExternal(ref journals, 101, -1, 1));
            Assert.Equal(2, DataBaseInit.GetJournal_Local(101).Count);
        }

        [Fact]
        public void SyncSendsEveryPendingLineAndStopsAtTheFirstFailure()
        {
            // Both lines are marked "S" locally. IsManifestSynced gives 0 once SyncManifest has
            // sent every pending line, and 1 while any line is still waiting.
            DataBaseInit.UpdateManifestLine_Local(2001, "S", "one");
            DataBaseInit.UpdateManifestLine_Local(2002, "S", "two");
            Assert.True(DataBaseInit.SyncManifest());
            Assert.Equal(0, DataBaseInit.IsManifestSynced());
            Assert.Equal("T", harness.Server.Store.FindLine(2002).LineStatus);

            DataBaseInit.UpdateManifestLine_Local(2003, "S", "three");
            DataBaseInit.SoapUrl = "http://127.0.0.1:1/FileService2.asmx";
            Assert.False(DataBaseInit.SyncManifest());
            Assert.Equal(1, DataBaseInit.IsManifestSynced());
        }

        [Fact]
        public void CompaniesLoadAllOnceThenOnlyThoseChangedSinceLastUpdate()
        {
            DataTable table = null;
            Assert.True(DataBaseInit.GetCompanyExternal(ref table));
            Assert.Equal(9, table.Rows.Count);

            var acme = harness.Server.Store.Companies.First(c => c.CompId == 101);
            lock (harness.Server.Store.Sync)
            {
                acme.CompanyName = "Acme Office Supplies Ltd";
                // Modified is set a minute ahead so it is later than the time the first fetch
                // recorded, and the next fetch returns only this company. The lock keeps the
                // server from reading the record halfway through the change.
                acme.Modified = DateTime.Now.AddMinutes(1);
            }
            Assert.True(DataBaseInit.GetCompanyExternal(ref table));
            Assert.Single(table.Rows.Cast<DataRow>());
            Assert.Equal("Acme Office Supplies Ltd", DataBaseInit.GetCustomerDetail_Local(101).CompanyName);
            Assert.Equal(9, DataBaseInit.GetCustomer_Local().Count);
        }

        [Fact]
        public void EditLockIsRefusedWhileAnotherDeviceHoldsIt()
        {
            Assert.True(DataBaseInit.LockingCheck_External(101, "COM"));
            // A lock held by another device makes the check fail. Passing null clears it, and once
            // UpdateLocking_External takes the lock for this device, the check passes again.
            harness.Server.Store.SetLock("COM", 101, "another-phone");
            Assert.False(DataBaseInit.LockingCheck_External(101, "COM"));
            harness.Server.Store.SetLock("COM", 101, null);
            Assert.True(DataBaseInit.UpdateLocking_External(101, "Y", "COM"));
            Assert.True(DataBaseInit.LockingCheck_External(101, "COM"));
        }
    }
}
