/*
 * Keeps a local SQLite copy of one registration row and of manifest, item, company, contact,
 * journal and stock-take rows, and moves them to and from a server through stored procedures run
 * on the shared pda object. Each Get...External method runs a procedure, takes the table at
 * Item(1) of the result and passes it to the matching Store..._Local method, which maps DataRow
 * columns onto the nested row classes; the Get..._Local methods read those rows back. Manifest
 * lines move through one-letter LineStatus codes: UpdateManifestLine_Local records a status, notes
 * and the time, and SyncManifest uploads each "S" line's signature and completion before marking
 * it "T" and deleting its remaining item rows. Every method opens its own connection on DBpath, so
 * the path, pda and the static fields are the only state they share, and CreateTables must have
 * run before any other call touches a table. Most methods report failure as false or an empty
 * string instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarrozoAndroidConnection;
using System.Data;
using SQLite;
using Xamarin.Forms;
using Xamarin.Essentials;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;

namespace BelbeNia
{
    public static class DataBaseInit
    {
        #region Global
        /// <summary>
        /// All server calls in this class (AppRegister, AppLogout, ExecStoredProc,
        /// ProcHasParameter) go through this one object.
        /// </summary>
        public static GarrozoDataAccess pda = new GarrozoDataAccess();
        /// <summary>
        /// Cleared at the start of the check and registration methods and set to a prefixed message
        /// when one of them catches an exception; the other methods leave it as it is.
        /// </summary>
        public static string LastError = "";
        public static string ItemLineIDs = "";
        /// <summary>
        /// Resolved once through DependencyService when the class is first used, so the platform's
        /// IFileHelper, and IDeviceHelper below, must already be registered by then. Every
        /// connection in this class is opened on this path.
        /// </summary>
        public static string DBpath = DependencyService.Get<IFileHelper>().GetLocalFilePath("GarrozoPOD.db3");
        public static string DeviceId = DependencyService.Get<IDeviceHelper>().GetDeviceId();
        /// <summary>
        /// Read from the GARROZO_IMAGE_SERVICE environment variable, falling back to the built-in
        /// address only when the variable is unset.
        /// </summary>
        public static string SoapUrl = Environment.GetEnvironmentVariable("GARROZO_IMAGE_SERVICE") ?? "http://clientimages.example/FileService2.asmx";
        public static bool IsBusy { get; set; } = false;
        /// <summary>
        /// Set to true by ManifestStatusCheck_External when the server reports status "T", set back
        /// to false when a manifest or stock take result arrives, and read by IsManifestActive to
        /// decide whether the local manifest is deleted.
        /// </summary>
        public static bool IsManifestCompleted { get; set; } = false;
        public static bool stopExecution { get; set; } = false;
        #endregion
        #region "TABLE SCHEMA"
        /// <summary>
        /// Holds the device registration. UpdateRegistration deletes every row before inserting
        /// one, so the table has at most one row, and the getters further down read it with
        /// FirstOrDefault.
        /// </summary>
        [Table("Registration")]
        public class Registration
        {
            [MaxLength(255)]
            public string CompanyName { get; set; }
            [MaxLength(128)]
            public string DBName { get; set; }
            [MaxLength(255)]
            public string DBKey { get; set; }
            [MaxLength(40)]
            public string UserName { get; set; }
            [MaxLength(30)]
            public string Password { get; set; }
            [MaxLength(50)]
            public string DeviceId { get; set; }
            [MaxLength(50)]
            public string LoginName { get; set; }
            public double Version { get; set; }
            public string DisplayVersion { get; set; }
            public DateTime LastUpdate { get; set; }
            /// <summary>
            /// Starts at -1 from UpdateRegistration; UpdateSetting_Local can overwrite it by column
            /// name.
            /// </summary>
            public int PreferredUse { get; set; }
            public string EMail { get; set; }
        }
        /// <summary>
        /// One row per manifest line, keyed by _id, which StoreManifest_Local fills from the
        /// server's LineId column. ManifestId is shared by the lines of a manifest, and
        /// GetManifestID reads it from the first row.
        /// </summary>
        [Table("Manifest")]
        public class Manifest
        {
            public double ManifestId { get; set; }
            [PrimaryKey]
            public double _id { get; set; }
            [MaxLength(500)]
            public string CompanyName { get; set; }
            [MaxLength(500)]
            public string ContactPhone{ get; set; }
            [MaxLength(500)]
            public string ContactEmail { get; set; }
            [MaxLength(500)]
            public string LineDetail { get; set; }
            /// <summary>
            /// One-letter status. SendDatabase_External reports A, W and C as outstanding, V as
            /// skipped, T as completed and S as not synchronised; SyncManifest sends only the S
            /// lines.
            /// </summary>
            [MaxLength(1)]
            public string LineStatus { get; set; }
            /// <summary>
            /// Stored as ticks, because every connection here is opened with storeDateTimeAsTicks
            /// set to true; UpdateManifestLine_Local sets it to the local time on each status
            /// change.
            /// </summary>
            public DateTime ModifiedDT { get; set; }
            [MaxLength(100)]
            public string Notes { get; set; }
            /// <summary>
            /// Holds either the BinaryFormatter output written by StoreManifest_Local or, after
            /// StoreSignature, the raw bytes read from a signature stream;
            /// UpdateManifestLine_External uploads whichever is stored.
            /// </summary>
            public byte[] Signature { get; set; }
            public int LineNumber { get; set; }     
            public string OnHoldStatus { get; set; }
            public double DespatchId { get; set; }
            public string LineCount { get; set; }
            public string Quantity { get; set; }
            public string VersionVisibility { get; set; }
            public string AreaCode { get; set; }
            public double AreaId { get; set; }
            public string SalesOrderIDs { get; set; }
            public double Boxes { get; set; }
            public string LongLat { get; set; }
        }
        /// <summary>
        /// Item rows for manifest lines. The table has no primary key, so repeated loads add rows
        /// instead of replacing them, and rows can only be removed by SQL statements, not by
        /// Delete&lt;T&gt;.
        /// </summary>
        [Table("ManifestLine")]
        public class ManifestLine
        {
            /// <summary>
            /// Filled from the server's ID column, or -1 when that column is missing;
            /// GetManifestLine_Local and GetManifestItems_Local filter on it.
            /// </summary>
            public double _id { get; set; }
            [MaxLength(500)]
            public string ItemCode { get; set; }
            [MaxLength(500)]
            public string ItemDescription { get; set; }
            [MaxLength(500)]
            public string ItemUnit { get; set; }
            [MaxLength(500)]
            public string Quantity { get; set; }
            [MaxLength(500)]
            public double LineOrder { get; set; }
            public string LineID { get; set; }
            public double ManifestId { get; set; }  
            /// <summary>
            /// Loaded as "A" followed by the CanDelete value, so a CanDelete of "Y" gives "AY" and
            /// a missing column gives "AN".
            /// </summary>
            public string NoteStatus { get; set; }
            /// <summary>
            /// Links each item to Manifest._id. Completing a line deletes its items, but those the driver removed, by this key.
            /// </summary>
            public double ManLineID { get; set; }
            /// <summary>
            /// Loaded as "N" and changed by UpdateManifestItem_Local; UpdateManifestLine_External
            /// reports the rows set to "Y" to the server as removed items.
            /// </summary>
            public string Deleted { get; set; }         
        }
        /// <summary>
        /// Customer rows keyed by CompId; StoreCompany_Local replaces a row with the same CompId
        /// instead of clearing the table, so each load merges into what is stored.
        /// </summary>
        public class CompanyList
        {
            [PrimaryKey]
            public double CompId { get; set; }
            [MaxLength(500)]
            public string AccCode { get; set; }
            [MaxLength(500)]
            public string CompanyName { get; set; }
            [MaxLength(500)]
            public string LocationDetails { get; set; }
            [MaxLength(500)]
            public string PrimaryContact { get; set; }
            public double PrimaryContactId { get; set; }
            [MaxLength(500)]
            public string Phone { get; set; }
            [MaxLength(500)]
            public string Website { get; set; }
            [MaxLength(500)]
            public string EMail { get; set; }
            
        }
        /// <summary>
        /// Created by CreateTables but, unlike the company, contact and journal tables, not dropped
        /// by AppLogout.
        /// </summary>
        public class PrimaryContact
        {
            [PrimaryKey]
            public double CompId { get; set; }
            [MaxLength(500)]
            public string Contact { get; set; }
            [MaxLength(500)]
            public double ContactId { get; set; }
        }
        /// <summary>
        /// ContactList has no primary key, so GetContact_Local looks the contact up by ContactId.
        /// </summary>
        public class ContactList
        {
            [MaxLength(500)]
            public double ContactId { get; set; }
            [MaxLength(500)]
            public double CompId { get; set; }
            [MaxLength(500)]
            public string ContactName { get; set; }
            [MaxLength(500)]
            public string DirectPhone { get; set; }
            [MaxLength(500)]
            public string Mobile { get; set; }
            [MaxLength(500)]
            public string EMail { get; set; }
            [MaxLength(500)]
            public string Position { get; set; }
            public string IsPhoneActive { get; set; }
            public string IsEmailActive { get; set; }
            public string PhoneButtonColor { get; set; }
            public string EmailButtonColor { get; set; }
        }
        /// <summary>
        /// Journal entries keyed by ActivityId; StoreJournal_Local rebuilds the whole table, and
        /// the dates are kept as the server's text rather than as DateTime values.
        /// </summary>
        public class JournalList
        {
            [PrimaryKey]
            public  double ActivityId { get; set; }
            [MaxLength(500)]
            public double CompId { get; set; }
            [MaxLength(500)]
            public double ContactId { get; set; }
            [MaxLength(500)]
            public string EntrySubject { get; set; }
            [MaxLength(500)]
            public string EntryText { get; set; }
            [MaxLength(500)]
            public string EntryOwner { get; set; }
            [MaxLength(500)]
            public string StartDate { get; set; }
            [MaxLength(500)]
            public string EndDate { get; set; }
            [MaxLength(500)]
            public string EntryStatus { get; set; }           
            public string Day { get; set; }
            public string Month { get; set; }
            public string EntryType { get; set; }
        }
        /// <summary>
        /// Stock-take lines keyed by LineID. The quantities are decimal and StoreStockTake_Local
        /// unboxes them directly, so the server must deliver them as decimal values.
        /// </summary>
        public class StockTake
        {
            public double StockTakeId { get; set; }
            public string StockCode { get; set; }
            public string StockDescription { get; set; }
            public string StockUnit { get; set; }
            public decimal CurrentQty { get; set; }
            public decimal ConfirmedQty { get; set; }
            [PrimaryKey]
            public double LineID { get; set; }
        }
        #endregion


        /// <summary>
        /// Creates each of the eight tables when it does not exist yet. sqlite-net's CreateTable
        /// leaves an existing table and its rows in place and adds columns that are new in the
        /// class, so this can run on every start, and it is what brings back the tables AppLogout
        /// drops. Returns true only when all eight calls succeed.
        /// </summary>
        public static bool CreateTables()
        {
            LastError = "";
            try
            {
                LastError = "";
                // An empty path ends the call with false before any connection is made, and
                // LastError stays empty in that case.
                if (DBpath == "")
                {
                    return false;
                }
                var db = new SQLiteConnection(DBpath, true);
                db.CreateTable<Registration>();
                db.CreateTable<Manifest>();
                db.CreateTable<CompanyList>();
                db.CreateTable<ContactList>();
                db.CreateTable<JournalList>();
                db.CreateTable<ManifestLine>();
                db.CreateTable<PrimaryContact>();
                db.CreateTable<StockTake>();

            }
            catch (Exception eX)
            {
                LastError = "Database Creation error - " + eX.Message;
                return false;
            }

            return true;
        }
        /// <summary>
        /// Registered means at least one Registration row with a non-empty DBName. AppLogout blanks
        /// DBName, so after a logout this returns false even though the key and credentials are
        /// still stored. A NULL DBName does not count either, because an SQL comparison with NULL
        /// is never true.
        /// </summary>
        public static bool CheckRegistration()
        {
            LastError = "";
            try
            {
                var db = new SQLiteConnection(DBpath, true);
                if (db.Table<Registration>().Where(rs => rs.DBName != "").Count() <= 0)
                {
                    return false;
                }
            }
            catch (Exception eX)
            {
                LastError = "Database Registration Check error - " + eX.Message;
                return false;
            }

            return true;
        }
        /// <summary>
        /// Returns the first row's DBKey, or "" both when the table is empty and when the read
        /// throws; only the throwing case also sets LastError, which is how a caller can tell them
        /// apart.
        /// </summary>
        public static string GetRegistrationKey()
        {
            LastError = "";
            try
            {
                var db = new SQLiteConnection(DBpath, true);
                var query = db.Table<Registration>().Select(rs => rs);
                if (query.Count() > 0)
                {
                    return query.FirstOrDefault().DBKey;
                }
            }
            catch (Exception eX)
            {
                LastError = "Database Registration Check error - " + eX.Message;
                return "";
            }
            return "";
        }
        /// <summary>
        /// True when any StockTake row exists. An exception also gives false, with a message in
        /// LastError, so an error and an empty table return the same value.
        /// </summary>
        public static bool IsStockTakeLoaded()
        {
            LastError = "";
            try
            {
                var db = new SQLiteConnection(DBpath, true);
                var query = db.Table<StockTake>().Select(rs => rs);
                if (query.Count() > 0)
                {
                    return true;
                }
            }
            catch (Exception eX)
            {
                LastError = "Database Registration Check error - " + eX.Message;
                return false;
            }
            return false;
        }
        /// <summary>
        /// Same rule as IsStockTakeLoaded, applied to the Manifest table.
        /// </summary>
        public static bool IsManifestLoaded()
        {
            LastError = "";
            try
            {
                var db = new SQLiteConnection(DBpath, true);
                var query = db.Table<Manifest>().Select(rs => rs);
                if (query.Count() > 0)
                {
                    return true;
                }
            }
            catch (Exception eX)
            {
                LastError = "Database Registration Check error - " + eX.Message;
                return false;
            }
            return false;
        }
        /// <summary>
        /// Returns a count, not a yes or no: the number of lines still at status "S" and waiting
        /// for SyncManifest. 0 means none are waiting, and any exception also yields 0.
        /// </summary>
        public static int IsManifestSynced()
        {
            LastError = "";
            try
            {
                var db = new SQLiteConnection(DBpath, true);
                
                return db.Table<Manifest>().Where(rs => rs.LineStatus == "S").Count();
            }
            catch
            {
                return 0;
            }
        }
        /// <summary>
        /// True when no line has a status other than "T", which includes an empty Manifest table;
        /// an exception gives false.
        /// </summary>
        public static bool IsManifestLinesCompleted()
        {
            LastError = "";
            try
            {
                var db = new SQLiteConnection(DBpath, true);
                if (db.Table<Manifest>().Where(rs => rs.LineStatus != "T").Count() > 0)
                {
                    return false;
                }
                else
                {
                    return true;
                }
                
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Replaces the registration: deleting all rows before the single insert keeps the table at
        /// one row. If the insert throws after the delete, the table is left empty and false is
        /// returned.
        /// </summary>
        public static bool UpdateRegistration(string DisplayVersion, double Version, string CompanyName, string DBName, string DBKey, string UserName, string Password, string DeviceId, string LoginName, string EMail)
        {
            LastError = "";
            try
            {
                var db = new SQLiteConnection(DBpath, true);
                db.Execute("DELETE FROM Registration");
                Registration rs = new Registration();
                rs.CompanyName = CompanyName;
                rs.DBKey = DBKey;
                rs.DBName = DBName;
                rs.UserName = UserName;
                rs.Password = Password;
                rs.DeviceId = DeviceId;
                rs.LoginName = LoginName;
                rs.Version = Version;
                rs.DisplayVersion = DisplayVersion;
                // This date is the marker that GetCompanyExternal and StoreCompany_Local test for
                // to recognise that no company load has completed since registration.
                rs.LastUpdate = new DateTime(2000, 1, 1);
                rs.PreferredUse = -1;
                rs.EMail = EMail;

                db.Insert(rs);
            }
            catch (Exception eX)
            {
                LastError = "Database Registration error - " + eX.Message;
                return false;
            }
            return true;
        }
        /// <summary>
        /// Re-authenticates with the stored key, user name, password and device id. On an
        /// "Authenticated" reply it saves the returned login name, version and display version and
        /// returns ""; any other reply text is returned as is, and when AppRegister itself does not
        /// succeed its ErrorMessage is returned. An empty Registration table or an exception also
        /// gives "".
        /// </summary>
        public static string AppLogin()
        {
            try
            {
                //Database Connection
                var db = new SQLiteConnection(DBpath, true);
                var query = db.Table<Registration>().Select(rs => rs);
                if (query.Count() > 0)
                {
                    string CompanyName = "";
                    string DBName = "";
                    string pErrText = "";
                    string LoginName = "";
                    double Version = 0.0;
                    string DisplayVersion = "";
                    string EMail = "";
                    string ErrorMessage = "";
                    // Each query.FirstOrDefault() runs its own SELECT; with the single
                    // registration row they all read the same record.
                    if (pda.AppRegister(ref DisplayVersion, ref Version, query.FirstOrDefault().DBKey, query.FirstOrDefault().UserName, query.FirstOrDefault().Password, query.FirstOrDefault().DeviceId, ref CompanyName, ref DBName, ref pErrText, ref LoginName, ref EMail, ref ErrorMessage) == GarrozoDataAccess.pdaResult.pda_SUCCESS)
                    {
                        if (pErrText == "Authenticated")
                        {
                            //Save app login user here
                            db.Execute("update Registration set LoginName = ?",LoginName);
                            // These updates, like the one above, have no WHERE clause and rely on
                            // the table holding a single row.
                            db.Execute("update Registration set Version = ?", Version);
                            db.Execute("update Registration set DisplayVersion = ?", DisplayVersion);
                            return "";
                        }
                        else
                        {
                            return pErrText;
                        }                        
                    }
                    else
                    {
                        return ErrorMessage;
                    }
                }
                return "";
            }
            catch
            {
                return "";
            }
            
         
        }
        /// <summary>
        /// Clears local data only after the server reports a successful logout: the company,
        /// contact, journal, manifest and item tables are emptied and dropped, DBName is blanked so
        /// CheckRegistration fails, and Company.IsCompaniesLoaded is set to false. The Registration
        /// row with its key and credentials, and the StockTake and PrimaryContact tables, are kept.
        /// There is no transaction, so if a step throws, the steps before it stay done and false is
        /// returned.
        /// </summary>
        public static bool AppLogout()
        {
            try
            {
                var db = new SQLiteConnection(DBpath, true);
                if (pda.AppLogout() == GarrozoDataAccess.pdaResult.pda_SUCCESS)
                {
                    db.Execute("DELETE FROM CompanyList");
                    db.DropTable<CompanyList>();
                    db.Execute("DELETE FROM ContactList");
                    db.DropTable<ContactList>();
                    db.Execute("DELETE FROM JournalList");
                    db.DropTable<JournalList>();
                    db.Execute("UPDATE Registration SET DBName = ?", "");
                    db.Execute("DELETE FROM Manifest");
                    db.DropTable<Manifest>();
                    db.Execute("DELETE FROM ManifestLine");
                    db.DropTable<ManifestLine>();
                    Company.IsCompaniesLoaded = false;
                    return true;
                }               
                return false;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Database Synchronization
        /// </summary>
        #region Get Journal
        public static bool GetJournalsExternal(ref DataTable pdt, double CompId, double ContactId = -1, double SubView = 0)
        {

            try
            {
                GarrozoDataCollection result = null;
                // Row 0 of callParams holds parameter names and row 1 the matching values, one
                // column per parameter; the first column carries an empty name and value, as in
                // most calls in this file.
                object[,] callParams = new object[2, 4];

                callParams[0, 0] = "";
                callParams[1, 0] = "";

                callParams[0, 1] = "@compid";
                callParams[1, 1] = CompId;

                callParams[0, 2] = "@contactid";
                callParams[1, 2] = ContactId;
                callParams[0, 3] = "@subview";
                callParams[1, 3] = SubView;

                var db = new SQLiteConnection(DBpath, true);
                // pdt is replaced only when the procedure succeeds and returns at least one table.
                // A failed or empty call leaves pdt and the local journal unchanged and still
                // returns true, so false means an exception or a failed local store. Because
                // StoreJournal_Local replaces the whole table, loading for one company discards
                // journal rows stored for any other.
                if (pda.ExecStoredProc("app_JournalList", callParams, ref result) == GarrozoDataAccess.pdaResult.pda_SUCCESS)
                {
                    if (result != null && result.Count > 0)
                    {


                        pdt = result.Item(1).pdoDataTable;
                        if (!StoreJournal_Local(pdt))
                        {
                            return false;
                        }
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Replaces the whole journal table with pdt. The delete runs before the transaction
        /// starts, so an exception part-way rolls the inserts back and leaves the table emptied.
        /// </summary>
        public static bool StoreJournal_Local(DataTable pdt)
        {
            SQLiteConnection db = null;
            try
            {
                db = new SQLiteConnection(DBpath, true);

                db.Query<JournalList>("delete from JournalList");
                db.BeginTransaction();

                foreach (DataRow dataRow in pdt.Rows)
                {
                    JournalList rs = new JournalList();
                    rs.ActivityId = Convert.ToDouble(dataRow["ActivityId"]);
                    rs.CompId = Convert.ToDouble(dataRow["CompId"]);
                    rs.ContactId = Convert.ToDouble(dataRow["ContactId"]);
                    rs.EntryStatus = dataRow["EntryStatus"].ToString();
                    rs.EntrySubject = dataRow["EntrySubject"].ToString();
                    rs.EntryText = dataRow["EntryText"].ToString();
                    rs.EntryOwner = dataRow["EntryOwner"].ToString();
                    rs.StartDate = dataRow["StartDate"].ToString();
                    rs.EndDate = dataRow["EndDate"].ToString();
                    rs.Day = dataRow["Day"].ToString();
                    rs.Month = dataRow["Month"].ToString();
                    rs.EntryType = dataRow["EntryType"].ToString();                    
                    // A repeated ActivityId violates the primary key and throws, which rolls back
                    // every insert made by this call.
                    db.Insert(rs);
                }
                db.Commit();
                return true;
            }
            catch (Exception ex)
            {
                // A row that cannot be stored ends the open transaction, so the database stays
                // writable.
                db?.Rollback();
                return false;
            }
        }
        #endregion
        #region Contacts
        public static bool GetContactExternal(ref DataTable pdt, double CompId, double ContactId = -1)
        {

            try
            {
                GarrozoDataCollection result = null;
                object[,] callParams = new object[2, 3];

                callParams[0, 0] = "";
                callParams[1, 0] = "";

                callParams[0, 1] = "@compid";
                callParams[1, 1] = CompId;

                callParams[0, 2] = "@contactid";
                callParams[1, 2] = ContactId;

                var db = new SQLiteConnection(DBpath, true);
                if (pda.ExecStoredProc("app_ContactList", callParams, ref result) == GarrozoDataAccess.pdaResult.pda_SUCCESS)
                {
                    if (result != null && result.Count > 0)
                    {
                        pdt = result.Item(1).pdoDataTable;
                        if (!StoreContact_Local(pdt))
                        {
                            return false;
                        }
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Replaces the whole ContactList table. As with journals, the delete runs before the
        /// transaction, so a failure part-way rolls back the inserts and leaves the table empty.
        /// With no primary key, rows sharing a ContactId are all stored.
        /// </summary>
        public static bool StoreContact_Local(DataTable pdt)
        {
            SQLiteConnection db = null;
            try
            {
                db = new SQLiteConnection(DBpath, true);

                db.Query<ContactList>("delete from ContactList");
                db.BeginTransaction();

                foreach (DataRow dataRow in pdt.Rows)
                {
                    ContactList rs = new ContactList();                    
                    rs.CompId = Convert.ToDouble(dataRow["CompId"]);
                    rs.ContactName = dataRow["ContactName"].ToString();
                    rs.DirectPhone = dataRow["DirectPhone"].ToString();
                    rs.Mobile = dataRow["Mobile"].ToString();
                    rs.EMail = dataRow["EMail"].ToString();
                    rs.Position = dataRow["Position"].ToString();
                    rs.ContactId = Convert.ToDouble(dataRow["ContactId"]);
                    rs.IsPhoneActive = dataRow["IsPhoneActive"].ToString();
                    rs.IsEmailActive = dataRow["IsEmailActive"].ToString();
                    rs.EmailButtonColor = dataRow["EmailButtonColor"].ToString();
                    rs.PhoneButtonColor = dataRow["PhoneButtonColor"].ToString();
                    
                    db.Insert(rs);
                }
                db.Commit();
                return true;
            }
            catch (Exception ex)
            {
                // A row that cannot be stored ends the open transaction, so the database stays
                // writable.
                db?.Rollback();
                return false;
            }
        }
        #endregion
        #region Get Companies
        /// <summary>
        /// Loads companies changed since the stored LastUpdate and merges them into CompanyList
        /// through StoreCompany_Local; the outcome rules match GetJournalsExternal.
        /// </summary>
        public static bool GetCompanyExternal(ref DataTable pdt)
        {

            try
            {
                GarrozoDataCollection result = null;              
                var db = new SQLiteConnection(DBpath, true);                
                DateTime LastUpdate = GetLastUpdate();
                // An unset LastUpdate reads back as DateTime.MinValue, 0001-01-01. Writing the
                // 2000-01-01 marker in its place lets StoreCompany_Local, which reads the value
                // again, recognise the first load and stamp it.
                if (LastUpdate == new DateTime(01, 01, 01))
                {
                    // Day and month are both 01, so this string parses to the same date whether
                    // the current culture reads day or month first.
                    db.Query<Registration>("update Registration set LastUpdate = ?", Convert.ToDateTime("01/01/2000"));
                               
                }
                object[,] callParams = new object[2,2];

                callParams[0, 0] = "";
                callParams[1, 0] = "";

                callParams[0, 1] = "@update";
                // @update carries the value read before the write above: DateTime.MinValue or the
                // marker on the first load, and afterwards the time stamped by the first
                // successful load, since later loads never change it.
                callParams[1, 1] = LastUpdate;
                                
                if (pda.ExecStoredProc("app_CustomerList", callParams, ref result) == GarrozoDataAccess.pdaResult.pda_SUCCESS)
                {
                    if (result != null && result.Count > 0)
                    {                       
                        pdt = result.Item(1).pdoDataTable;
                        if (!StoreCompany_Local(pdt))
                        {
                            return false;
                        }
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Merges pdt into CompanyList. Each row first deletes any stored row with the same CompId
        /// and then inserts the new values, so companies absent from pdt are kept. All rows go in
        /// one transaction, so a bad row undoes the whole batch.
        /// </summary>
        public static bool StoreCompany_Local(DataTable pdt)
        {
            SQLiteConnection db = null;
            try
            {
                db = new SQLiteConnection(DBpath, true);
                DateTime LastUpdate = GetLastUpdate();
                db.BeginTransaction();

                foreach (DataRow dataRow in pdt.Rows)
                {
                    CompanyList rs = new CompanyList();
                    // The delete takes the raw cell as the primary key, before it is converted to
                    // double for the insert.
                    db.Delete<CompanyList>(dataRow["CompId"]);
                    rs.CompId = Convert.ToDouble(dataRow["CompId"]);
                    rs.AccCode = dataRow["AccCode"].ToString();
                    rs.CompanyName = dataRow["CompanyName"].ToString();
                    rs.LocationDetails = dataRow["LocationDetails"].ToString();
                    rs.PrimaryContact = dataRow["PrimaryContact"].ToString();
                    rs.Website = dataRow["WebSite"].ToString();
                    rs.Phone = dataRow["Phone"].ToString();
                    rs.EMail = dataRow["EMail"].ToString();
                    rs.PrimaryContactId = Convert.ToDouble(dataRow["PrimaryContactId"]);
                    db.Insert(rs);
                }
                db.Commit();
                // LastUpdate was read before the transaction, so only the first load after
                // registration, while the marker is still stored, replaces it with the current
                // time; later loads leave the stamp unchanged.
                if (LastUpdate == new DateTime(2000, 01, 01))
                {
                    db.Query<Registration>("update Registration set LastUpdate = ?", DateTime.Now);                  
                }
                return true;
            }
            catch
            {
                // A row that cannot be stored ends the open transaction, so the database stays
                // writable.
                db?.Rollback();
                return false;
            }
        }
        #endregion
        #region Get Manifest
        /// <summary>
        /// Loads item rows for all lines through pod_ManifestLineLoad, which takes no named
        /// parameters; same outcome rules as GetJournalsExternal.
        /// </summary>
        public static bool GetManifestLineExternal(ref DataTable pdt)
        {
            try
            {
                GarrozoDataCollection result = null;
                object[,] callParams = new object[2, 1];

                callParams[0, 0] = "";
                callParams[1, 0] = "";

                if (pda.ExecStoredProc("pod_ManifestLineLoad", callParams, ref result) == GarrozoDataAccess.pdaResult.pda_SUCCESS)
                {
                    if (result != null && result.Count > 0)
                    {
                        pdt = result.Item(1).pdoDataTable;
                        if (!StoreManifestLine_Local(pdt))
                        {
                            return false;
                        }
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Appends every row without clearing the table first and without a transaction, so a
        /// failure part-way keeps the rows inserted before it, and loading twice stores each item
        /// twice. Missing optional columns fall back to -1 or "".
        /// </summary>
        public static bool StoreManifestLine_Local(DataTable pdt)
        {
            try
            {
                var db = new SQLiteConnection(DBpath, true);
                foreach (DataRow dataRow in pdt.Rows)
                {
                    ManifestLine rs = new ManifestLine();
                    // The (double) casts here unbox: they succeed only when the cell holds a boxed
                    // double, and an int or decimal cell throws InvalidCastException, ending the
                    // load with false.
                    rs._id = dataRow.Table.Columns.Contains("ID") ? (double)dataRow["ID"] : -1;
                    rs.ItemCode = dataRow.Table.Columns.Contains("StockCode") ? dataRow["StockCode"].ToString() : "";
                    rs.ItemDescription = dataRow.Table.Columns.Contains("ItemDescription") ? dataRow["ItemDescription"].ToString() : "";
                    rs.ItemUnit = dataRow.Table.Columns.Contains("StockUnit") ? dataRow["StockUnit"].ToString() : "";
                    rs.Quantity = dataRow.Table.Columns.Contains("Quantity") ? dataRow["Quantity"].ToString() : "";
                    rs.LineOrder = dataRow.Table.Columns.Contains("LineOrder") ? (double)dataRow["LineOrder"] : -1;
                    rs.LineID = dataRow.Table.Columns.Contains("LineID") ? dataRow["LineID"].ToString() : "";
                    rs.ManifestId = dataRow.Table.Columns.Contains("ManifestId") ? Convert.ToDouble(dataRow["ManifestId"]) : -1;
                    rs.NoteStatus = "A" + (dataRow.Table.Columns.Contains("CanDelete") ? dataRow["CanDelete"].ToString() : "N");
                    rs.ManLineID = dataRow.Table.Columns.Contains("ManifestId") ? Convert.ToDouble(dataRow["ManLineID"]) : -1;
                    // Every item starts as not removed; only UpdateManifestItem_Local changes
                    // this.
                    rs.Deleted = "N";
                    db.Insert(rs);
                }
                return true;
            }
            catch(Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Loads the server's stock take into StockTake through pod_StockTakeLoad; same outcome
        /// rules as GetJournalsExternal. A returned result also sets IsManifestCompleted to false,
        /// as GetManifestExternal does.
        /// </summary>
        public static bool GetExistingStockTake_External(ref DataTable pdt)
        {
            try
            {
                GarrozoDataCollection result = null;
                object[,] callParams = new object[2, 1];

                callParams[0, 0] = "";
                callParams[1, 0] = "";

                if (pda.ExecStoredProc("pod_StockTakeLoad", callParams, ref result) == GarrozoDataAccess.pdaResult.pda_SUCCESS)
                {
                    if (result != null && result.Count > 0)
                    {
                        IsManifestCompleted = false;
                        pdt = result.Item(1).pdoDataTable;
                        if (!StoreStockTake_Local(pdt))
                        {
                            return false;
                        }
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Loads manifest lines through pod_ManifestLoad. A returned result sets
        /// IsManifestCompleted to false before storing. StoreManifest_Local appends, so a load
        /// while rows with the same LineId are stored fails on the primary key, and that failure
        /// empties the Manifest table.
        /// </summary>
        public static bool GetManifestExternal(ref DataTable pdt)
        {
            try
            {
                GarrozoDataCollection result = null;
                object[,] callParams = new object[2, 1];

                callParams[0, 0] = "";
                callParams[1, 0] = "";

                if (pda.ExecStoredProc("pod_ManifestLoad", callParams, ref result) == GarrozoDataAccess.pdaResult.pda_SUCCESS)
                {
                    if (result != null && result.Count > 0)
                    {
						IsManifestCompleted = false;
                        pdt = result.Item(1).pdoDataTable;
                        if (!StoreManifest_Local(pdt))
                        {
                            return false;
                        }
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Asks the server to create a stock take; the result is whatever ExecStoredProc reports.
        /// There is no try block, so an exception from the call reaches the caller.
        /// </summary>
        public static bool CreateStockTake_External()
        {
            GarrozoDataCollection result = null;
            object[,] callParams = new object[2, 2];
            callParams[0, 0] = "";
            callParams[1, 0] = "";
            if (pda.ExecStoredProc("pod_CreateStockTake", callParams, ref result) == GarrozoDataAccess.pdaResult.pda_SUCCESS)
            {
                return true;
            }
            return false;
        }
        #region DummyData
        /// <summary>
        /// Replaces StockTake with three fixed sample lines, LineID 1 to 3, all under StockTakeId
        /// 1. Exceptions are not caught here.
        /// </summary>
        public static bool CreateDummyStockTake_Local()
        {
            var db = new SQLiteConnection(DBpath, true);                                    
            
            foreach (var rs in db.Table<StockTake>().Select(rs => rs))
            {
                db.Delete<StockTake>(rs.LineID);
            }
                       
            // One object is reused for all three inserts; Insert reads its current property values
            // each time, so each call stores the values assigned just before it.
            StockTake st = new StockTake();
            st.StockTakeId = 1;
            st.StockCode = "KF24001";
            st.StockDescription = "Q-Connect Punched Pockets Polypropylene 50 Micron A4 Embossed (100 Pack) KF24001";
            st.StockUnit = "Each";
            st.CurrentQty = 1;
            st.ConfirmedQty = 2;
            st.LineID = 1;
            db.Insert(st);
            st.StockTakeId = 1;
            st.StockCode = "KF27001";
            st.StockDescription = "Q-Connect Staples 26/6mm (Pack of 5000) KF27001";
            st.StockUnit = "PK10";
            st.CurrentQty = 5;
            st.ConfirmedQty = 5;
            st.LineID = 2;
            db.Insert(st);
            st.StockTakeId = 1;
            st.StockCode = "297013";
            st.StockDescription = "5 Star Office Punched Pocket Embossed Polypropylene Top-opening 40 Micron A4 Clear [Pack 100]";
            st.StockUnit = "Each";
            st.CurrentQty = 10;
            st.ConfirmedQty = 11;
            st.LineID = 3;
            db.Insert(st);         
            return true;
        }
        #endregion
        /// <summary>
        /// Appends rows to StockTake. StockTakeId and LineId must be boxed doubles and the two
        /// quantity columns boxed decimals, because the casts unbox directly. Any failure,
        /// including a LineId already stored, deletes every StockTake row, also those present
        /// before the call, and returns false.
        /// </summary>
        public static bool StoreStockTake_Local(DataTable pdt)
        {
            try
            {
                var db = new SQLiteConnection(DBpath, true);
                foreach (DataRow dataRow in pdt.Rows)
                {
                    StockTake rs = new StockTake();
                    rs.StockTakeId = (double)dataRow["StockTakeId"];
                    rs.StockCode = dataRow["StockCode"].ToString();
                    rs.StockDescription = dataRow["StockDescription"].ToString();
                    rs.StockUnit = dataRow["StockUnit"].ToString();
                    // CurrentQty comes from QtyStockTotal and ConfirmedQty from QtyConfirmTotal.
                    rs.CurrentQty = (decimal)dataRow["QtyStockTotal"];
                    rs.ConfirmedQty = (decimal)dataRow["QtyConfirmTotal"];
                    rs.LineID = (double)dataRow["LineId"];                    
                    db.Insert(rs);                   
                }
                return true;
            }
            catch
            {
                var db = new SQLiteConnection(DBpath, true);
                foreach (var rs in db.Table<StockTake>().Select(rs => rs))
                {
                    db.Delete<StockTake>(rs.LineID);
                }
                return false;
            }
        }
        /// <summary>
        /// Appends manifest lines, one per row of pdt, keyed by the LineId column. ManifestId and
        /// LineId must be boxed doubles and LineNumber a boxed int. Any failure, such as a LineId
        /// that is already stored, deletes every Manifest row and returns false.
        /// </summary>
        public static bool StoreManifest_Local(DataTable pdt)
        {
            try
            {
                var db = new SQLiteConnection(DBpath, true);
                foreach (DataRow dataRow in pdt.Rows)
                {
                    Manifest rs = new Manifest();
                    rs.ManifestId = (double)dataRow["ManifestId"];
                    rs._id = (double)dataRow["LineId"];
                    rs.LineDetail = dataRow["LineDetail"].ToString();
                    rs.LineStatus = dataRow["LineStatus"].ToString();
                    DateTime modifiedDT;

                    // When the cell is empty or is not a date the current culture can parse,
                    // ModifiedDT keeps its default, DateTime.MinValue.
                    if (DateTime.TryParse(dataRow["ModifiedDT"].ToString(), out modifiedDT))
                    {
                        rs.ModifiedDT = modifiedDT;
                    }

                    rs.Notes = dataRow["Notes"].ToString();
                    // The cell goes through ObjectToByteArray, so the stored bytes are the
                    // BinaryFormatter stream for the cell's object, whether that is a byte array
                    // or DBNull, not the cell's bytes themselves.
                    rs.Signature = ObjectToByteArray(dataRow["Signature"]);
                    rs.LineNumber = (int)dataRow["LineNumber"];
                    rs.CompanyName = dataRow.Table.Columns.Contains("CompanyName") ? dataRow["CompanyName"].ToString() : "";
                    // Contact phone and e-mail fall back to a single space, while the other text
                    // columns fall back to "".
                    rs.ContactPhone = dataRow.Table.Columns.Contains("ContactPhone") ? dataRow["ContactPhone"].ToString() : " ";
                    rs.VersionVisibility = "True";
                    rs.OnHoldStatus = dataRow.Table.Columns.Contains("OnHoldStatus") ? dataRow["OnHoldStatus"].ToString() : "";
                    rs.AreaId = dataRow.Table.Columns.Contains("AreaId") ? Convert.ToDouble(dataRow["AreaId"].ToString()) : -1;
                    rs.LineCount = dataRow.Table.Columns.Contains("LineCount") ? dataRow["LineCount"].ToString() : "";
                    rs.Quantity = dataRow.Table.Columns.Contains("Quantity") ? dataRow["Quantity"].ToString() : "";
                    rs.ContactEmail = dataRow.Table.Columns.Contains("ContactEmail") ? dataRow["ContactEmail"].ToString() : " ";
                    rs.AreaCode = dataRow.Table.Columns.Contains("AreaCode") ? dataRow["AreaCode"].ToString() : "";
                    // DespatchId is set to -1 for every loaded line.
                    rs.DespatchId = -1;
                    // SalesOrderIDs is filled from the server column named SalesOrders.
                    rs.SalesOrderIDs = dataRow.Table.Columns.Contains("SalesOrders") ? dataRow["SalesOrders"].ToString() : "";
                    rs.Boxes = dataRow.Table.Columns.Contains("Boxes") ? Convert.ToDouble(dataRow["Boxes"]):-1;
                    rs.LongLat = dataRow.Table.Columns.Contains("LongLat") ? dataRow["LongLat"].ToString() : "";
                    db.Insert(rs);
                   
                }
                return true;
            }
            catch
            {
                var db = new SQLiteConnection(DBpath, true);
                foreach (var rs in db.Table<Manifest>().Select(rs => rs))
                {
                    db.Delete<Manifest>(rs._id);
                }
                return false;
            }
        }
        /// <summary>
        /// Deletes manifest rows one by one by _id; the item rows in ManifestLine are not touched.
        /// A failure part-way leaves the rows not yet deleted and returns false.
        /// </summary>
        public static bool DeleteManifest_Local()
        {
            try
            {
                var db = new SQLiteConnection(DBpath, true);
                foreach (var rs in db.Table<Manifest>().Select(rs => rs))
                {
                    db.Delete<Manifest>(rs._id);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
        #endregion
        #region LocalGet
        /// <summary>
        /// The read methods from here on do not catch exceptions, so a missing table or a failed
        /// query reaches the caller.
        /// </summary>
        public static List<DataBaseInit.StockTake> GetStockTake_Local()
        {
            var db = new SQLiteConnection(DBpath, true);
            var rr = db.Query<StockTake>("SELECT * FROM StockTake");
            return rr.ToList();
        }
        public static List<DataBaseInit.Manifest> GetManifest_Local()
        {
                var db = new SQLiteConnection(DBpath, true);
                // Text sorts descending, so lines come in the order W, V, T, S, C, A, each group
                // ordered by LineNumber.
                var rr = db.Query<Manifest>("SELECT * FROM Manifest ORDER BY LineStatus DESC,LineNumber ASC");
                return rr.ToList();
        }
        public static List<DataBaseInit.ManifestLine> GetManifestLine_Local(double LineID)
        {
            var db = new SQLiteConnection(DBpath, true);
            // distinct collapses rows that match in every column, such as the copies a repeated
            // StoreManifestLine_Local load inserts.
            var rr = db.Query<ManifestLine>("SELECT distinct * FROM ManifestLine where _id = ? ORDER BY LineOrder ASC", LineID);
            return rr.ToList();
        }
        public static List<DataBaseInit.CompanyList> GetCustomer_Local()
        {
            var db = new SQLiteConnection(DBpath, true);
            var rr = db.Query<CompanyList>("select distinct * from CompanyList order by CompanyName asc");
            return rr.ToList();
        }
        public static List<DataBaseInit.ManifestLine> GetManifestItems_Local(double AreaId)
        {
            var db = new SQLiteConnection(DBpath, true);
            // Only the LineID column is selected, so the returned objects carry that one value and
            // every other field keeps its default.
            var rr = db.Query<ManifestLine>("select LineID from ManifestLine where _id = ?", AreaId);
            return rr.ToList();
        }
        public static List<DataBaseInit.ManifestLine> GetManifestItems_Local_WithLineID(double ManLineID)
        {
            var db = new SQLiteConnection(DBpath, true);
            // Same single-column select, filtered by ManLineID; after a line is marked "T" only
            // its items with Deleted "Y" remain to match.
            var rr = db.Query<ManifestLine>("select LineID from ManifestLine where ManLineID = ?", ManLineID);
            return rr.ToList();
        }
        /// <summary>
        /// This and the registration getters below take the first row with FirstOrDefault and read
        /// a field from it, so they throw NullReferenceException when no registration row exists;
        /// GetDBKey is the only one that checks first.
        /// </summary>
        public static string GetUserName()
        {
            var db = new SQLiteConnection(DBpath, true);
            var query = db.Table<Registration>().Select(rs => rs);
                return query.FirstOrDefault().UserName;                    
        }

        public static string GetDBName()
        {
            var db = new SQLiteConnection(DBpath, true);
            var query = db.Table<Registration>().Select(rs => rs);
            return query.FirstOrDefault().DBName;
        }
        public static string GetDBKey()
        {
            var db = new SQLiteConnection(DBpath, true);
            var query = db.Table<Registration>().Select(rs => rs);
            // Any() guards the empty table, so this returns "" where the getters around it would
            // throw.
            if (query.Any())
            {
                return query.FirstOrDefault().DBKey;
            }
            else
            {
                return "";
            }            
        }
        public static string GetUserEmail()
        {
            var db = new SQLiteConnection(DBpath, true);
            var query = db.Table<Registration>().Select(rs => rs);
            return query.FirstOrDefault().EMail;
        }
        public static string GetLoginName()
        {
            var db = new SQLiteConnection(DBpath, true);
            var query = db.Table<Registration>().Select(rs => rs);
            return query.FirstOrDefault().LoginName;
        }
        public static DateTime GetLastUpdate()
        {
            var db = new SQLiteConnection(DBpath, true);
            var query = db.Table<Registration>().Select(rs => rs);
            // An unset LastUpdate reads back as DateTime.MinValue, which is the value
            // GetCompanyExternal tests for.
            return query.FirstOrDefault().LastUpdate;
        }
        public static double GetDBVersion()
        {
            var db = new SQLiteConnection(DBpath, true);
            var query = db.Table<Registration>().Select(rs => rs);           
            return query.FirstOrDefault().Version;            
        }
        public static string GetDisplayVersion()
        {
            var db = new SQLiteConnection(DBpath, true);
            var query = db.Table<Registration>().Select(rs => rs);
            return query.FirstOrDefault().DisplayVersion;
        }
        public static int GetPreferredUse()
        {
            var db = new SQLiteConnection(DBpath, true);
            var query = db.Table<Registration>().Select(rs => rs);
            return query.FirstOrDefault().PreferredUse;
        }
        public static DataBaseInit.Manifest GetDespatchInfo(double id)
        {
            var db = new SQLiteConnection(DBpath, true);
            // Get looks the row up by the Manifest primary key, _id, and throws when no row has
            // that key.
            return db.Get<Manifest>(id);
        }
        public static byte[] ObjectToByteArray(object obj)
        {
            // BinaryFormatter needs obj, and every object it references, to be serializable and
            // throws otherwise; the output includes type information, so it is larger than the raw
            // value.
            BinaryFormatter bf = new BinaryFormatter();
            using (var ms = new MemoryStream())
            {
                bf.Serialize(ms, obj);
                return ms.ToArray();
            }
        }
        public static DataBaseInit.Manifest GetManifestLineDetail(double LineID)
        {
            var db = new SQLiteConnection(DBpath, true);
            // Same lookup as GetDespatchInfo: by _id, throwing when no row matches.
            return db.Get<Manifest>(LineID);
        }
        public static int GetManifestItemCount(double LineID)
        {
            var db = new SQLiteConnection(DBpath, true);
            // Counts items by ManLineID; once the line is marked "T", only the items marked as
            // removed are left to count.
            return db.Table<ManifestLine>().Where(rs => rs.ManLineID == LineID).Count();
        }
        public static DataBaseInit.CompanyList GetCustomerDetail_Local(double CompId)
        {
            var db = new SQLiteConnection(DBpath, true);
            // Get throws when no company has this CompId.
            return db.Get<CompanyList>(CompId);
        }
        public static DataBaseInit.JournalList GetJournalInfo(double ActivityId)
        {
            var db = new SQLiteConnection(DBpath, true);
            // Get throws when no journal entry has this ActivityId.
            return db.Get<JournalList>(ActivityId);
        }
        public static DataBaseInit.ContactList GetContact_Local(double ContactId)
        {
            var db = new SQLiteConnection(DBpath, true);
            // First throws when no contact matches; when several rows share the ContactId, one of
            // them is returned.
            return db.Query<ContactList>("select * from ContactList where ContactId = ?", ContactId).First();
        }
        public static List<DataBaseInit.JournalList> GetJournalForContact_Local(double ContactId)
        {
            var db = new SQLiteConnection(DBpath, true);
            var rr = db.Query<JournalList>("select * from JournalList where ContactId = ?", ContactId);
            return rr.ToList();
        }
        public static List<DataBaseInit.ContactList> GetContactDetail_Local(double CompId)
        {
            var db = new SQLiteConnection(DBpath, true);
            var rr = db.Query<ContactList>("SELECT * FROM ContactList where CompId = ?", CompId);
            return rr.ToList();
        }
        public static List<DataBaseInit.JournalList> GetJournal_Local(double CompId)
        {
            var db = new SQLiteConnection(DBpath, true);
            var rr = db.Query<JournalList>("select * from JournalList where CompId = ?",CompId);
            return rr.ToList();
        }
        public static double GetManifestID()
        {
            var db = new SQLiteConnection(DBpath, true);
            var query = db.Table<Manifest>().Select(rs => rs);
            // Takes ManifestId from whichever row the query returns first and throws when the
            // table is empty; the server calls that use it catch that and report false.
            return query.FirstOrDefault().ManifestId;            
        }
        #endregion
        #region LocalUpdate
        /// <summary>
        /// Reads the whole stream from position 0 and writes the bytes to the Signature of the line
        /// with that _id. Returns the number of rows updated, 0 when no line has that _id, and 1
        /// for a null stream without touching the database.
        /// </summary>
        public static int StoreSignature(double LineID, System.IO.Stream SigImg)
        {
            byte[] dataPhoto = null;

            if (SigImg != null)
            {
                // Disposing the BinaryReader also closes SigImg, so the caller cannot read the
                // stream afterwards; the stream must allow seeking, since Position is set and
                // Length is read.
                using (var br = new BinaryReader(SigImg))
                {
                    br.BaseStream.Position = 0;
                    dataPhoto = br.ReadBytes((Int32)SigImg.Length);
                }

                var db = new SQLiteConnection(DBpath, true);

                var update = db.Execute("UPDATE Manifest set Signature = ? where _id = ? ", dataPhoto, LineID);

                return update;                
            }
            return 1;                  
        }
        /// <summary>
        /// Marks the line completed ("T") locally only, which also deletes the item rows the driver did not remove. error is
        /// always left as "".
        /// </summary>
        public static bool UpdateManifestLine(double LineID, string Notes, out string error)
        {
            error = "";
            try
            {
                if (UpdateManifestLine_Local(LineID, "T", Notes, false))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Sends every "S" line to the server, stopping at the first line that fails.
        /// </summary>
        public static bool SyncManifest()
        {
            try
            {
                var db = new SQLiteConnection(DBpath, true);
                string update_error = "";
                // The filter runs in SQL, so only "S" lines are visited, and their Notes,
                // Signature and ModifiedDT as stored are what the server receives.
                foreach (var rs in db.Table<Manifest>().Where(rs => rs.LineStatus == "S"))
                {
                    // The server call runs before the local "T" update, so a line whose call fails
                    // keeps its "S" status for the next sync.
                    if (UpdateManifestLine_External(rs._id, rs.Notes, rs.Signature,  rs.ModifiedDT, out update_error))
                    {
                        // By this point UpdateManifestLine_External has already collected this
                        // line's "Y" items, so the delete of the remaining items cannot drop any
                        // that still had to be reported.
                        if (!UpdateManifestLine_Local(rs._id, "T", rs.Notes, false))
                        {
                            return false;
                        }
                    }
                    else
                        return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Sends new notes for one line. The result of ExecStoredProc is not checked, so true only
        /// means that no exception was thrown.
        /// </summary>
        public static bool UpdateManifestLineNotes_External(double LineID, string Notes)
        {
            try
            {
                GarrozoDataCollection result = null;
                object[,] callParams = new object[2, 3];

                callParams[0, 0] = "@lineid";
                callParams[1, 0] = LineID;

                callParams[0, 1] = "@notes";
                callParams[1, 1] = Notes;

                callParams[0, 2] = "";
                callParams[1, 2] = "";

                pda.ExecStoredProc("pod_ManifestNotesUpdate", callParams, ref result);
                return true;
            }
            catch(Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Writes status, notes and the current time for the line with that _id, or only the notes
        /// when status is "". With updateNotesExternally set, the notes are also sent to the
        /// server; being offline then returns false although the local write has already happened,
        /// and the server call's own result is not checked.
        /// </summary>
        public static bool UpdateManifestLine_Local(double LineID, string status, string notes, bool updateNotesExternally = false)
        {
            try
            {
                var db = new SQLiteConnection(DBpath, true);
                if (status != "")
            {                    
                db.Execute("UPDATE Manifest set LineStatus = ?, Notes = ?, ModifiedDT = ? where _id = ? ", status, notes, DateTime.Now, LineID);
                // The delete below keeps rows whose Deleted is NULL as well, since SQL does not
                // treat NULL <> 'Y' as true; rows loaded by StoreManifestLine_Local always start
                // as "N".
                if (status == "T")
                {
                    // A completed line needs no item rows. Items the driver removed are kept, so the
                    // completion sent after this local update can still list their ids.
                    db.Execute("DELETE FROM ManifestLine where ManLineID = ? AND Deleted <> 'Y'", LineID);
                }
                if (updateNotesExternally)
                {
                    if (IsNetworkAvilable())
                    {
                        UpdateManifestLineNotes_External(LineID, notes);
                        return true;
                    }
                    else
                        return false;
                }
            }
            else
            {                    
                // With an empty status only Notes changes; LineStatus and ModifiedDT keep their
                // stored values.
                db.Execute("UPDATE Manifest set Notes = ? where _id = ? ", notes, LineID);
                if (updateNotesExternally)
                {
                    if (IsNetworkAvilable())
                    {
                        UpdateManifestLineNotes_External(LineID, notes);
                        return true;
                    }
                    else
                        return false;
                }
            }           
                return true;
            }
            catch
            {
                return false;
            }
        }
		/// <summary>
		/// Updates one Registration column chosen by name. Column names cannot be bound as
		/// parameters, so Setting is put into the SQL text, and only after it matches one of
		/// Registration's property names, ignoring case; any other name returns false without a
		/// query.
		/// </summary>
		public static bool UpdateSetting_Local(string Setting, int Index)
        {
            try
            {
                var db = new SQLiteConnection(DBpath, true);
                if (!typeof(Registration).GetProperties().Any(p => string.Equals(p.Name, Setting, StringComparison.OrdinalIgnoreCase)))
                {
                    return false;
                }
                // For example, Setting "PreferredUse" and Index 2 run "UPDATE Registration set
                // PreferredUse = ?" with 2; the result is true only when exactly one row changed,
                // so an empty table gives false.
                string sql = "UPDATE Registration set " + Setting + " = ?";
                if (db.Execute(sql, Index) == 1)
                {
                    return true;
                }
                else
                    return false;
            }
            catch
            {
                return false;
            }
        }
        #endregion
        #region LocalDelete
        /// <summary>
        /// True only when exactly one row was deleted; a LineID with no match gives false.
        /// </summary>
        public static bool DeleteStockTakeLine_Local(string LineID)
        {
            try
            {
                var db = new SQLiteConnection(DBpath, true);
                if (db.Execute("DELETE FROM StockTake WHERE LineID = ?", LineID) == 1)
                {
                    return true;
                }
                else
                    return false;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Sets Deleted on the items with this LineID. When repeated loads have stored the same
        /// LineID more than once, every copy is updated but the method returns false, because the
        /// count is not exactly 1.
        /// </summary>
        public static bool UpdateManifestItem_Local(string LineID, string DeletedStatus)
        {
            try
            {
                var db = new SQLiteConnection(DBpath, true);
                if (db.Execute("UPDATE ManifestLine set Deleted = ? where LineID = ?", DeletedStatus, LineID) == 1)
                {
                    return true;
                }
                else
                    return false;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        #endregion
        #region RemoteUpdate
        /// <summary>
        /// Completes one line on the server in two steps: the signature is uploaded first, and only
        /// if that succeeds is pod_ManifestLineComplete run with the notes and completion time.
        /// update_error receives an exception message; a failed upload or procedure call leaves it
        /// "" and returns false.
        /// </summary>
        public static bool UpdateManifestLine_External(double LineID, string Notes, byte[] Signature, DateTime CompletedDT, out string update_error)
        {                     
            update_error = "";
            try
            {                
                GarrozoDataCollection resultSet = null;                
                //File upload

                ImageItem img = new ImageItem();
                img.CustSignature = Signature;
                // The file name is built from the line id; a LineID of 1234 gives
                // "ManifestLineId1234.png", since a whole double converts to text without
                // decimals.
                img.FileName = "ManifestLineId" + LineID.ToString() + ".png";
                img.FileType = "M";
                img.dbkeyguid = GetRegistrationKey();
                // If the upload reports failure, the completion call is not made, and SyncManifest
                // leaves the line at "S" for its next run.
                if (!App.ImageManager.UploadAsync(img))
                {
                    return false;
                }

                //End of file
                if (pda.ProcHasParameter("pod_ManifestLineComplete", "@lineids"))
                {
                    string lineDeleteIDs = "";

                    // Reads through a separate connection the items of this line that the driver
                    // marked removed, excluding any with NoteStatus "T".
                    foreach (ManifestLine rs in new SQLiteConnection(DBpath, true).Table<ManifestLine>().Where(rs => rs.Deleted == "Y" && rs.NoteStatus != "T" && rs.ManLineID == LineID))
                    {
                        // Each id is followed by a pipe, so items 101 and 102 give "101|102|", and
                        // no removed items give "".
                        lineDeleteIDs = lineDeleteIDs + rs.LineID.ToString() + "|";
                    }
                    object[,] callParams = new object[2, 5];
                    callParams[0, 0] = "@manLineid";
                    callParams[1, 0] = LineID;

                    callParams[0, 1] = "@notes";
                    callParams[1, 1] = Notes;
                    callParams[0, 2] = "@datecompleted";
                    callParams[1, 2] = CompletedDT;

                    callParams[0, 3] = "@lineids";
                    callParams[1, 3] = lineDeleteIDs;

                    callParams[0, 4] = "";
                    callParams[1, 4] = "";
                    if (pda.ExecStoredProc("pod_ManifestLineComplete", callParams, ref resultSet) == GarrozoDataAccess.pdaResult.pda_SUCCESS)
                    {
                        return true;
                    }
                    return false;
                }
                else
                {
                    object[,] callParams = new object[2, 4];
                    callParams[0, 0] = "@manLineid";
                    callParams[1, 0] = LineID;

                    callParams[0, 1] = "@notes";
                    callParams[1, 1] = Notes;
                    callParams[0, 2] = "@datecompleted";
                    callParams[1, 2] = CompletedDT;

                    callParams[0, 3] = "";
                    callParams[1, 3] = "";                    
                    if (pda.ExecStoredProc("pod_ManifestLineComplete", callParams, ref resultSet) == GarrozoDataAccess.pdaResult.pda_SUCCESS)
                    {
                        return true;
                    }
                    return false;
                }
            }
            catch (Exception eX)
            {
                update_error = eX.Message;
                return false;
            }
        }
        /// <summary>
        /// Returns uppercase hexadecimal with the separators removed, so {0x0A, 0xFF} becomes
        /// "0AFF"; a null array throws.
        /// </summary>
        public static string ByteArrayToString(byte[] ba)
        {
            return BitConverter.ToString(ba).Replace("-", "");
        }
        /// <summary>
        /// Records a lock state for Identifier and AreaCode on the server, tagged with the device
        /// id from the DeviceInfo plugin rather than the DeviceId field; true only when the call
        /// succeeds.
        /// </summary>
        public static bool UpdateLocking_External(double Identifier, string Locked, string AreaCode)
        {
            try
            {
                GarrozoDataCollection result = null;
                object[,] callParams = new object[2, 5];
                callParams[0, 0] = "";
                callParams[1, 0] = "";
                callParams[0, 1] = "@identifier";
                callParams[1, 1] = Identifier;
                callParams[0, 2] = "@areacode";
                callParams[1, 2] = AreaCode;
                callParams[0, 3] = "@locked";
                callParams[1, 3] = Locked;
                callParams[0, 4] = "@host";
                callParams[1, 4] = Plugin.DeviceInfo.CrossDeviceInfo.Current.Id;
                if (pda.ExecStoredProc("app_CreateLockingStatus", callParams, ref result) == GarrozoDataAccess.pdaResult.pda_SUCCESS)
                {
                    return true;
                }
                return false;
            }
            catch(Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Sends a status for the whole manifest, identified through GetManifestID; an empty
        /// Manifest table makes that throw, which is reported as false.
        /// </summary>
        public static bool UpdateManifest_External(string Status)
        {
            try
            {
                GarrozoDataCollection result = null;
                object[,] callParams = new object[2,3 ];

                callParams[0, 0] = "@manid";
                callParams[1, 0] = GetManifestID();

                callParams[0, 1] = "@status";
                callParams[1, 1] = Status;

                callParams[0, 2] = "";
                callParams[1, 2] = "";

                if (pda.ExecStoredProc("pod_ManifestStatusUpdate", callParams, ref result) == GarrozoDataAccess.pdaResult.pda_SUCCESS)
                {
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Returns true only when the call succeeds, returns a table with a row, and that first
        /// row's Locked is "N". Every other outcome, including a failed call, an empty result or an
        /// exception, returns false, the same as a locked entry.
        /// </summary>
        public static bool LockingCheck_External(double Identifier, string AreaCode)
        {
            try
            {
                GarrozoDataCollection result = null;                             
                var db = new SQLiteConnection(DBpath, true);                
                DataTable pdt;
                object[,] callParams = new object[2, 3];
                callParams[0, 0] = "";
                callParams[1, 0] = "";
                callParams[0, 1] = "@identifier";
                callParams[1, 1] = Identifier;
                callParams[0, 2] = "@areacode";
                callParams[1, 2] = AreaCode;

                if (pda.ExecStoredProc("app_CheckLockingStatus", callParams, ref result) == GarrozoDataAccess.pdaResult.pda_SUCCESS)
                {
                    if (result != null && result.Count > 0)
                    {
                        pdt = result.Item(1).pdoDataTable;
                        if (pdt.Rows.Count > 0)
                        {
                            if (pdt.Rows[0]["Locked"].ToString() == "N")
                            {
                                return true;
                            }
                            return false;
                        }
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Asks the server for the manifest's state, stores the per-line hold statuses it returns
        /// and sets IsManifestCompleted when the first row's Status is "T". Returns true whenever
        /// the call succeeds, even with no rows, and false for a failed call or an exception.
        /// </summary>
        public static bool ManifestStatusCheck_External()
        {
            try
            {
                GarrozoDataCollection result = null;
                var db = new SQLiteConnection(DBpath, true);
                DataTable pdt;
                object[,] callParams = new object[2, 2];
                callParams[0, 0] = "@manid";
                callParams[1, 0] = GetManifestID();
                callParams[0, 1] = "";
                callParams[1, 1] = "";
                if (pda.ExecStoredProc("pod_ManifestStatusCheck", callParams, ref result) == GarrozoDataAccess.pdaResult.pda_SUCCESS)
                {
                    if (result != null && result.Count > 0)
                    {
                        pdt = result.Item(1).pdoDataTable;

                        // IsManifestCompleted is changed only when the hold statuses were stored,
                        // and this method only ever sets it to true, never back to false.
                        if(UpdateHoldStatus_Local(pdt))
                        {
                            if (pdt.Rows.Count > 0)
                            {
                                if (pdt.Rows[0]["Status"].ToString() == "T")
                                {
                                    IsManifestCompleted = true;                                   
                                }
                            }
                        }
                    }
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes OnHoldStatus to each line named by the LineId column, without a transaction, so
        /// on failure the rows before it stay updated. A missing LineId column targets _id -1, and
        /// a missing OnHoldStatus column writes "".
        /// </summary>
        public static bool UpdateHoldStatus_Local(DataTable pdt)
        {
            try
            {
                var db = new SQLiteConnection(DBpath, true);
                foreach (DataRow dataRow in pdt.Rows)
                {
                    db.Execute("UPDATE Manifest SET OnHoldStatus = ? WHERE _id = ?", 
                        dataRow.Table.Columns.Contains("OnHoldStatus") ? dataRow["OnHoldStatus"].ToString() : "",
                        dataRow.Table.Columns.Contains("LineId") ? Convert.ToDouble(dataRow["LineId"]) : -1
                        );                   
                }
                return true;
            }
            catch(Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Sends contact changes to the server only; ContactList is not updated here, so the local
        /// copy changes only when GetContactExternal reloads it.
        /// </summary>
        public static bool UpdateContact_External(string ContactName, string Phone, string Mobile, string EMail, double ContactId)
        {
            try
            {
                GarrozoDataCollection result = null;
                var db = new SQLiteConnection(DBpath, true);
                object[,] callParams = new object[2, 6];
                callParams[0, 0] = "";
                callParams[1, 0] = "";
                callParams[0, 1] = "@contactname";
                callParams[1, 1] = ContactName;
                callParams[0, 2] = "@phone";
                callParams[1, 2] = Phone;
                callParams[0, 3] = "@mobile";
                callParams[1, 3] = Mobile;
                callParams[0, 4] = "@email";
                callParams[1, 4] = EMail;
                callParams[0, 5] = "@contactid";
                callParams[1, 5] = ContactId; 
                if (pda.ExecStoredProc("app_UpdateContact", callParams, ref result) == GarrozoDataAccess.pdaResult.pda_SUCCESS)
                {                  
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Sends company changes to the server only; CompanyList is not updated here and takes the
        /// change at the next GetCompanyExternal merge.
        /// </summary>
        public static bool UpdateCompany_External(double CompId, string AccCode, string CompanyName, string ContactPhone, string WebSite)
        {
            try
            {
                GarrozoDataCollection result = null;
                var db = new SQLiteConnection(DBpath, true);
                object[,] callParams = new object[2,6 ];
                callParams[0, 0] = "";
                callParams[1, 0] = "";
                callParams[0, 1] = "@acccode";
                callParams[1, 1] = AccCode;
                callParams[0, 2] = "@companyname";
                callParams[1, 2] = CompanyName;
                callParams[0, 3] = "@phone";
                callParams[1, 3] = ContactPhone;
                callParams[0, 4] = "@website";
                callParams[1, 4] = WebSite;
                callParams[0, 5] = "@compid";
                callParams[1, 5] = CompId;
                if (pda.ExecStoredProc("app_UpdateCompany", callParams, ref result) == GarrozoDataAccess.pdaResult.pda_SUCCESS)
                {
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Returns false only when the device is online, the status check succeeds, the server
        /// reports the manifest completed, and the local Manifest rows are then deleted. Offline, a
        /// failed check, a failed delete or an exception all give true. The item rows in
        /// ManifestLine are not deleted here.
        /// </summary>
        public static bool IsManifestActive()
        {
            try
            {
                if (IsNetworkAvilable())
                {
                    if (ManifestStatusCheck_External())
                    {
                        if (IsManifestCompleted)
                        {
                            if (DeleteManifest_Local())
                            {
                                return false;
                            }
                        }
                    }
                }
                return true;
            }
            catch
            {
                return true;
            }
        }
        /// <summary>
        /// Any exception from the connectivity plugin is reported as no network.
        /// </summary>
        public static bool IsNetworkAvilable()
        {
            try
            {
                return Plugin.Connectivity.CrossConnectivity.Current.IsConnected;
            }
            catch
            {
                return false;
            }
        }
        #endregion
        #region UNIT TEST
        /// <summary>
        /// Test helper that sets NoteStatus "V" on the items of one fixed ManLineID. It returns ""
        /// whether or not a row changed, and the exception message only when the update throws.
        /// </summary>
        public static string DebugUpdateManifestLineTable()
        {
            try
            {                
                var db = new SQLiteConnection(DBpath, true);
                if (db.Execute("UPDATE ManifestLine SET NoteStatus = ? WHERE ManLineID = ?", "V",50491) == 1)
                {                    
                    return "";
                }
            
            }
            catch(Exception ex)
            {
                return ex.Message;
            }
            return "";
        }
        #endregion
        /// <summary>
        /// Sends the server a one-line summary of every manifest line with the login name and
        /// manifest id. Returns false when the Manifest table is empty or anything throws, and true
        /// once the call has been made, since its result is not checked.
        /// </summary>
        public static bool SendDatabase_External()
        {
            try
            {
                string dbInfo = "";
                string strStatus = "";
                var db = new SQLiteConnection(DBpath, true);
                string LoginName = GetLoginName();
                double ManId = GetManifestID();
                var rs_manifest = db.Table<Manifest>().Select(rs => rs);
                GarrozoDataCollection result = null;
                if (rs_manifest.Count() > 0)
                {
                    foreach (Manifest rs in rs_manifest)
                    {
                        // strStatus is not reset for each row, so a status code not listed here
                        // repeats the previous row's text, or "" on the first row; a null
                        // LineStatus throws and ends the call with false.
                        switch (rs.LineStatus.ToString())
                        {
                            case "A":
                                strStatus = "Outstanding";
                                break;
                            case "W":
                                strStatus = "Outstanding";
                                break;
                            case "C":
                                strStatus = "Outstanding";
                                break;
                            case "V":
                                strStatus = "Skipped";
                                break;
                            case "T":
                                strStatus = "Completed";
                                break;
                            case "S":
                                strStatus = "Not Synchronised";
                                break;
                        }
                        // Each entry reads "area (company) : status id" followed by four spaces,
                        // such as "7 (Depot) : Completed 1234    "; the TrimEnd below removes the
                        // spaces after the last entry.
                        dbInfo = dbInfo + rs.AreaId.ToString() + " (" + rs.CompanyName.Trim() +") : " + strStatus + " " + rs._id.ToString() + "    ";
                    }
                    dbInfo = dbInfo.TrimEnd();                    
                    object[,] callParams = new object[2, 4];
                    callParams[0, 0] = "";
                    callParams[1, 0] = "";
                    callParams[0, 1] = "@user";
                    callParams[1, 1] = LoginName;
                    callParams[0, 2] = "@dbinfo";
                    callParams[1, 2] = dbInfo;
                    callParams[0, 3] = "@manid";
                    callParams[1, 3] = ManId;
                    pda.ExecStoredProc("app_GetDeviceDatabase", callParams, ref result);
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
    }
}
