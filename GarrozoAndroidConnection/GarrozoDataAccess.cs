/*
 * Connects an Android client to a per-company SQL Server database in two stages. AppRegister opens
 * the control database and looks up the registration key to get the application connection string
 * and version. It then makes a session id and signs the user in through a stored procedure on the
 * application database. After that, ExecStoredProc, ProcExists and ProcHasParameter run against
 * the application database using the connection string and session id kept in fields, and
 * AppLogout ends the session. Stored procedure results are loaded into a GarrozoDataCollection
 * with one table per result set, and failures come back as pdaResult codes or message strings.
 */
using System;
using System.Data.SqlClient;
using System.Text;
using System.Data;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace GarrozoAndroidConnection
{
    public class GarrozoDataAccess
    {
        #region Common Declarations
        const short ChunkSize = 100;

        /// <summary>
        /// Replaces the "(LOCAL)" marker in the connection string that registration returns, so a
        /// local server name becomes this server and port.
        /// </summary>
        const string LocalDevIP = "192.168.0.23,1433";

        /// <summary>
        /// One generator shared by every instance; NextRandomDouble draws from it for the random
        /// characters of session ids.
        /// </summary>
        static readonly RandomNumberGenerator SessionRandom = RandomNumberGenerator.Create();

        /// <summary>
        /// Application database connection; ApplicationConnect and ExecStoredProc close it and set
        /// it to null after each call, while ProcExists and ProcHasParameter leave it open for the
        /// next GarrozoConnOpen to reuse.
        /// </summary>
        SqlConnection GarrozoConn;
        /// <summary>
        /// Control database connection; AppRegister leaves it open after a successful registration,
        /// and ControlConnOpen reuses it while it is not Closed.
        /// </summary>
        SqlConnection ControlConn;

        /// <summary>
        /// Set by AppRegister from the control lookup; while it is empty, every call on the
        /// application database returns pda_NODATABASE or false.
        /// </summary>
        string cnApplication = "";
        string cnControl = "";
        string cnControlAlt = "";
        bool RegistrationFailed = false;

        /// <summary>
        /// Starts as null, not empty, so before AppRegister the session check passes and the empty
        /// cnApplication check is what stops the call; AppLogout sets it to empty.
        /// </summary>
        string strSessionId;
        /// <summary>
        /// Shared parameter buffer: row 0 holds names and row 1 holds values. Column 0 stays unused
        /// because ApplicationConnect, CntrlStoredProc and the error logging read from column 1.
        /// </summary>
        object[,] spParams;

        /// <summary>
        /// Result codes of the public calls; ExecStoredProc also derives pda_CRITICAL and
        /// pda_PERMSERROR from the message text of SQL errors.
        /// </summary>
        public enum pdaResult : int
        {
            pda_SUCCESS = 0,
            pda_CRITICAL = 1,
            pda_SQLERROR = 2,
            pda_PERMSERROR = 3,
            pda_NODATABASE = 4,
            pda_VERSIONERROR = 5,
            pda_DBREGISTER = 6,
            pda_NOCONNECTION = 7
        }

        #endregion
        #region Private Methods
        /// <summary>
        /// Public, but ControlConnOpen also calls it whenever either control string is still empty.
        /// </summary>
        public void SetCtrlConnStr()
        {
            // GARROZO_CONTROL_SERVER, when set, replaces both the main and the alternative address.
            string server = Environment.GetEnvironmentVariable("GARROZO_CONTROL_SERVER");
            cnControl = @"Data Source=" + (server ?? "203.0.113.10,6010") + ";Initial Catalog=SysControl;uid=YOUR_USER;pwd=YOUR_PASSWORD;Persist Security Info=False";
            cnControlAlt = @"Data Source=" + (server ?? "203.0.113.11,6085") + ";Initial Catalog=SysControl;uid=YOUR_USER;pwd=YOUR_PASSWORD;Persist Security Info=False";
        }
        /// <summary>
        /// Keeps the top 53 bits of a random 64-bit value and divides by 2^53, giving a uniform
        /// double in [0, 1) at full double precision; all bits set gives (2^53 - 1) / 2^53, just
        /// below 1.
        /// </summary>
        private static double NextRandomDouble()
        {
            byte[] bytes = new byte[8];
            SessionRandom.GetBytes(bytes);
            return (BitConverter.ToUInt64(bytes, 0) >> 11) / (double)(1UL << 53);
        }
        /// <summary>
        /// Builds a 40-character id from "AP", three host characters, the local date and time
        /// digits, then 31 random characters. The prefix is 5 characters and the unpadded month,
        /// four-digit year, day, minute, hour and second give 9 to 14 digits, so the full string is
        /// 45 to 50 characters and the cut to 40 always fits.
        /// </summary>
        private string GenSessionId(string strHostName)
        {
            String strConv;
            Object Number;
            Int32 i;
            Object KeyValue;

            StringBuilder sb = new StringBuilder();

            // A host name of three or more characters contributes its first three; an empty or
            // shorter name gives "PPP".
            sb.Append("AP").Append((strHostName != "" && strHostName.Length > 2 ? strHostName.Substring(0, 3) : "PPP"));
            strConv = sb.ToString();
            sb.Clear();
            sb.Append(DateTime.Now.Month.ToString()).Append(DateTime.Now.Year.ToString()).Append(DateTime.Now.Day.ToString()).Append(DateTime.Now.Minute.ToString()).Append(DateTime.Now.Hour.ToString()).Append(DateTime.Now.Second.ToString());
            Number = sb.ToString();  //uniqueness
            sb.Clear();
            KeyValue = "";
            for (i = 0; i <= 30; i++)
            {
                // Convert.ToInt32 rounds 2r + 1, which lies in [1, 3), to nearest with ties to
                // even: below 1.5 gives 1, 1.5 to 2.5 gives 2, above 2.5 gives 3. A digit and a
                // letter are therefore each picked about half the time; for example, r = 0.8 gives
                // 2.6, which rounds to 3, a digit.
                switch ((Convert.ToInt32(2 * NextRandomDouble() + 1)).ToString())
                {
                    case "1":
                    case "3":
                        // 10r is truncated to 0..9, so each digit '0'..'9' is equally likely.
                        KeyValue = KeyValue.ToString() + (char)((int)(10 * NextRandomDouble()) + 48);
                        break;
                    case "2":
                        // 26r is truncated to 0..25, so each letter 'A'..'Z' is equally likely.
                        KeyValue = KeyValue.ToString() + (char)((int)(26 * NextRandomDouble()) + 65);
                        break;
                }
            }
            sb.Append(strConv).Append(Number).Append(KeyValue);
            return sb.ToString().Substring(0, 40);
        }
        /// <summary>
        /// Returns "Success" or a message for the user and does not throw. A connection that is not
        /// Closed is reused as is; otherwise a new one to the main control server is opened on a
        /// worker task with at most ten seconds of waiting. An SqlException inside the task is
        /// swallowed so that the state check below can fall back to the alternate server.
        /// </summary>
        private String ControlConnOpen()
        {
            try
            {
                if (cnControl == "" || cnControlAlt == "")
                {
                    SetCtrlConnStr();
                }
                if (ControlConn != null)
                {
                    if (ControlConn.State != ConnectionState.Closed)
                    {
                        return "Success";
                    }
                }
                ControlConn = new System.Data.SqlClient.SqlConnection();
                ControlConn.ConnectionString = cnControl;

                // When the wait times out, the open keeps running on the task while this method
                // returns the failure message.
                if (!Task.Run(() => { try { ControlConn.Open(); } catch (SqlException) { } }).Wait(TimeSpan.FromSeconds(10)))
                {
                    return "Could Not Open Connection To Security Server - Please Check Network & Try Again";
                }
                // The alternate server is tried when the first open failed and the state is not
                // Open; an exception from the alternate open goes to the catch.
                if (ControlConn.State != ConnectionState.Open)
                {
                    ControlConn.Close();
                    ControlConn.ConnectionString = cnControlAlt; // Alternative IP address
                    ControlConn.Open();
                }
                if (ControlConn.State != ConnectionState.Open)
                {
                    return "Could Not Open Connection To Security Server - Please Check Network & Try Again";
                }
                return "Success";
            }
            catch
            {
                return "Could Not Connect To Security Server - Please Check Your Network Connection & Try Again";
            }
        }
        /// <summary>
        /// Same pattern as ControlConnOpen for the application database, without an alternate
        /// server: an empty string fails at once, a connection that is not Closed is reused, and
        /// the open runs on a task with a ten-second wait. Here an exception from Open is not
        /// swallowed inside the task; Wait rethrows it wrapped, and the catch turns it into the
        /// generic message.
        /// </summary>
        private String GarrozoConnOpen(string strConnection)
        {
            try
            {
                if (strConnection == "")
                {
                    return "Could Not Find Connection - Please Check The Database Key & Try Again";
                }
                if (GarrozoConn != null)
                {
                    if (GarrozoConn.State != ConnectionState.Closed)
                    {
                        return "Success";
                    }
                }
                GarrozoConn = new System.Data.SqlClient.SqlConnection();
                GarrozoConn.ConnectionString = strConnection;

                if (!Task.Run(() => GarrozoConn.Open()).Wait(TimeSpan.FromSeconds(10)))
                {
                    // The timeout and state messages end with the length of the connection string,
                    // not the string itself.
                    return "Could Not Open Connection To Garrozo Database 1 - Please Check Network & Try Again " + GarrozoConn.ConnectionString.Length.ToString();
                }
                if (GarrozoConn.State != ConnectionState.Open)
                {
                    return "Could Not Open Connection To Garrozo Database 2 - Please Check Network & Try Again " + GarrozoConn.ConnectionString.Length.ToString();
                }
                return "Success";
            }
            catch (Exception err)
            {
                return "Could Not Connect To Garrozo Database - Please Check Your Network Connection & Try Again";
            }
        }
        /// <summary>
        /// Runs a stored procedure on the application database for AppRegister and AppLogout.
        /// Parameters come from column 1 onward of Params, and the session id is not added
        /// automatically. Every failure, including an SQL error, is reported as pda_NODATABASE with
        /// Error set, and the finally block closes the connection, so each call opens a new one.
        /// </summary>
        private pdaResult ApplicationConnect(String ProcName, object[,] Params, ref GarrozoDataCollection ResultData, ref string Error)
        {
            SqlCommand spExecute = new SqlCommand();
            int i;
            String connOpen;

            // Clearing also empties the caller's collection, since it is the same object; a
            // successful run then replaces the reference with a new collection.
            if (ResultData != null)
            {
                ResultData.RemoveAll();
            }
            if (strSessionId == "")
            {
                return pdaResult.pda_NODATABASE;
            }
            if (cnApplication == "")
            {
                return pdaResult.pda_NODATABASE;
            }
            connOpen = GarrozoConnOpen(cnApplication);
            if (connOpen != "Success")
            {
                Error = connOpen;
                return pdaResult.pda_NODATABASE;
            }
            spExecute.CommandType = CommandType.StoredProcedure;
            spExecute.CommandText = ProcName;
            // A timeout of 0 lets the command run without limit.
            spExecute.CommandTimeout = 0;
            spExecute.Connection = GarrozoConn;
            try
            {
                for (i = 1; i <= Params.GetUpperBound(1); i++)
                {
                    spExecute.Parameters.AddWithValue(Params[0, i].ToString(), Params[1, i]);
                }
                SqlDataReader sqlDataReader;

                sqlDataReader = spExecute.ExecuteReader();

                if (sqlDataReader != null)
                {
                    ResultData = StripDataSets(ref sqlDataReader);
                }
                sqlDataReader.Close();
                return pdaResult.pda_SUCCESS;
            }
            catch (Exception err)
            {
                Error = err.Message;
                return pdaResult.pda_NODATABASE;
            }
            finally
            {
                GarrozoConnClose();
                spExecute.Dispose();
                spExecute = null;
            }
        }
        /// <summary>
        /// Besides closing, ClearPool discards the pooled physical connections for this connection
        /// string, so the next open builds a new one. Setting the field to null makes the next
        /// GarrozoConnOpen create a new SqlConnection.
        /// </summary>
        private bool GarrozoConnClose()
        {
            if (GarrozoConn != null)
            {
                if (GarrozoConn.State != ConnectionState.Closed)
                {
                    GarrozoConn.Close();
                    SqlConnection.ClearPool(GarrozoConn);
                }
            }
            GarrozoConn = null;
            return true;
        }
        private bool ControlConnClose()
        {
            if (ControlConn != null)
            {
                if (ControlConn.State != ConnectionState.Closed)
                {
                    ControlConn.Close();
                    SqlConnection.ClearPool(ControlConn);
                }
            }
            ControlConn = null;
            return true;
        }
        /// <summary>
        /// Runs a procedure on ControlConn, which the caller must already have opened. Unlike
        /// ApplicationConnect it has no try block, so SQL errors reach the caller, and it leaves
        /// the connection open; when it returns, the result is pda_SUCCESS.
        /// </summary>
        private pdaResult CntrlStoredProc(String ProcName, object[,] Params, ref GarrozoDataCollection ResultData)
        {
            SqlCommand spExecute = new SqlCommand();

            if (ResultData != null)
            {
                ResultData.RemoveAll();
            }
            spExecute.CommandType = CommandType.StoredProcedure;
            spExecute.CommandText = ProcName;
            spExecute.CommandTimeout = 0;
            spExecute.Connection = ControlConn;
            for (int i = 1; i <= Params.GetUpperBound(1); i++)
            {
                spExecute.Parameters.AddWithValue(Params[0, i].ToString(), Params[1, i]);
            }
            SqlDataReader sqlDataReader;

            sqlDataReader = spExecute.ExecuteReader();

            if (sqlDataReader != null)
            {
                ResultData = StripDataSets(ref sqlDataReader);
            }
            sqlDataReader.Close();
            return pdaResult.pda_SUCCESS;
        }

        /// <summary>
        /// DataTable.Load reads the current result set, moves the reader to the next one and closes
        /// it after the last. The loop therefore stores one table per result set under the keys
        /// "1", "2" and so on: a procedure with two SELECT statements gives two tables, and Item(1)
        /// is the first.
        /// </summary>
        private GarrozoDataCollection StripDataSets(ref SqlDataReader sdr)
        {
            GarrozoDataCollection ResultData = new GarrozoDataCollection();
            DataTable dt;

            int dtNum = 1;

            do
            {
                dt = new DataTable();
                dt.Load(sdr);
                ResultData.Add(dtNum.ToString(), dt);
                dt = null;
                dtNum++;
            } while (!sdr.IsClosed);

            return ResultData;
        }
        #endregion
        #region Functions

        /// <summary>
        /// Registers the device and signs the user in. The key is looked up through
        /// ctrl_AppRegister on the control server, whose first row gives the application connection
        /// string, company and database names, version and user count, and a new session id is
        /// made. Then sys_AndroidUserConnect runs on the application database with that session id
        /// and the user's credentials, and its Message column decides whether LoginName and EMail
        /// are filled. Exceptions from either step close the control connection and return
        /// pda_NOCONNECTION with the text in Message.
        /// </summary>
        public GarrozoDataAccess.pdaResult AppRegister(ref string DisplayVersion, ref double Version, string strRegKey, string strUser, string strPassword, string hostid, ref string CompName, ref string DBName, ref string Message, ref string LoginName, ref string EMail, ref string Error)
        {
            GarrozoDataCollection ResultData = new GarrozoDataCollection();
            int NumberUsers = 0;
            if (strRegKey == "")
            {
                return pdaResult.pda_DBREGISTER;
            }
            string connOpen = ControlConnOpen();
            if (connOpen != "Success")
            {
                Error = connOpen;
                return pdaResult.pda_NOCONNECTION;
            }
            try
            {
                spParams = new object[2, 2];
                spParams[0, 1] = "@dbkey";
                spParams[1, 1] = strRegKey;
                CntrlStoredProc("ctrl_AppRegister", spParams, ref ResultData);
                // Count counts result sets, not rows: a result set with no rows still passes here,
                // the Rows[0] read throws, and the catch returns pda_NOCONNECTION.
                if (ResultData.Count > 0)
                {
                    strSessionId = GenSessionId(hostid);
                    cnApplication = ResultData.Item(1).pdoDataTable.Rows[0]["ConnStr"].ToString().Replace("(LOCAL)", LocalDevIP);
                    CompName = ResultData.Item(1).pdoDataTable.Rows[0]["CompanyName"].ToString();
                    DBName = ResultData.Item(1).pdoDataTable.Rows[0]["DBName"].ToString();
                    // Dots are removed before parsing, so a version "2.1.5" becomes 215, while
                    // DisplayVersion keeps the dotted text.
                    string DB_Ver = ResultData.Item(1).pdoDataTable.Rows[0]["DBVersion"].ToString().Replace(".", "");
                    Version = Convert.ToDouble(DB_Ver);
                    DisplayVersion = ResultData.Item(1).pdoDataTable.Rows[0]["DBVersion"].ToString();
                    // A NumberUsers value that is not an integer stops registration with
                    // pda_SQLERROR after the session id and connection string have already been
                    // set.
                    if (!int.TryParse(ResultData.Item(1).pdoDataTable.Rows[0]["NumberUsers"].ToString(), out NumberUsers))
                    {
                        return pdaResult.pda_SQLERROR;
                    }
                    ResultData.RemoveAll();
                    ResultData = null;

                    spParams = new object[2, 7];
                    spParams[0, 1] = "@sessionid";
                    spParams[1, 1] = strSessionId;
                    spParams[0, 2] = "@user";
                    spParams[1, 2] = strUser;
                    spParams[0, 3] = "@password";
                    spParams[1, 3] = strPassword;
                    spParams[0, 4] = "@num";
                    spParams[1, 4] = NumberUsers;
                    spParams[0, 5] = "@host";
                    spParams[1, 5] = hostid;
                    spParams[0, 6] = "@langcode";
                    spParams[1, 6] = "";
                    if (ApplicationConnect("sys_AndroidUserConnect", spParams, ref ResultData, ref Error) != pdaResult.pda_SUCCESS)
                    {
                        return pdaResult.pda_SQLERROR;
                    }
                    // Message is only overwritten when the column is not empty, so a value passed
                    // in by the caller can remain; only the exact text "Authenticated" fills the
                    // login fields.
                    if (ResultData.Item(1).pdoDataTable.Rows[0]["Message"].ToString() != "")
                    {
                        Message = ResultData.Item(1).pdoDataTable.Rows[0]["Message"].ToString();
                    }
                    if (Message == "Authenticated")
                    {
                        LoginName = ResultData.Item(1).pdoDataTable.Rows[0].Table.Columns.Contains("LoginName") ? ResultData.Item(1).pdoDataTable.Rows[0]["LoginName"].ToString() : "";
                        // A missing EMail column gives a single space, while a missing LoginName
                        // column gives an empty string.
                        EMail = ResultData.Item(1).pdoDataTable.Rows[0].Table.Columns.Contains("EMail") ? ResultData.Item(1).pdoDataTable.Rows[0]["EMail"].ToString() : " ";
                    }
                    ResultData.RemoveAll();
                    ResultData = null;
                    return pdaResult.pda_SUCCESS;
                }
                return pdaResult.pda_PERMSERROR; //something went wrong
            }
            catch (Exception err)
            {
                ControlConnClose();
                Message = err.Message;
                return pdaResult.pda_NOCONNECTION;
            }
        }

        /// <summary>
        /// Checks the catalog for a parameter of the named procedure, passing both names as SQL
        /// parameters. It needs a registered session and leaves the application connection open for
        /// the next call to reuse.
        /// </summary>
        public bool ProcHasParameter(String ProcName, String ParamName)
        {
            SqlCommand spExecute = new SqlCommand();

            if (strSessionId == "")
            {
                return false;
            }
            if (cnApplication == "")
            {
                return false;
            }
            if (GarrozoConnOpen(cnApplication) != "Success")
            {
                return false;
            }
            spExecute.CommandType = CommandType.Text;
            // Any returned row proves the parameter exists; the schema of the procedure is not
            // compared.
            spExecute.CommandText = @"SELECT DISTINCT SPECIFIC_NAME FROM INFORMATION_SCHEMA.PARAMETERS WHERE PARAMETER_NAME = @paramname AND SPECIFIC_NAME = @procname";
            spExecute.Parameters.AddWithValue("@paramname", ParamName ?? "");
            spExecute.Parameters.AddWithValue("@procname", ProcName ?? "");
            spExecute.CommandTimeout = 0;
            spExecute.Connection = GarrozoConn;
            SqlDataReader sqlDataReader = spExecute.ExecuteReader();

            if (sqlDataReader.Read())
            {
                sqlDataReader.Close();
                return true;
            }
            sqlDataReader.Close();
            return false;
        }
        /// <summary>
        /// Has the same conditions as ProcHasParameter. It matches the bare procedure name in
        /// sys.procedures, so a procedure of that name in any schema counts.
        /// </summary>
        public bool ProcExists(String ProcName)
        {
            SqlCommand spExecute = new SqlCommand();
            if (strSessionId == "")
            {
                return false;
            }
            if (cnApplication == "")
            {
                return false;
            }
            if (GarrozoConnOpen(cnApplication) != "Success")
            {
                return false;
            }
            spExecute.CommandType = CommandType.Text;
            spExecute.CommandText = "SELECT * FROM sys.procedures WHERE name = @procname";
            spExecute.Parameters.AddWithValue("@procname", ProcName ?? "");
            spExecute.CommandTimeout = 0;
            spExecute.Connection = GarrozoConn;
            SqlDataReader sqlDataReader = spExecute.ExecuteReader();

            if (sqlDataReader.Read())
            {
                sqlDataReader.Close();
                return true;
            }
            sqlDataReader.Close();
            return false;
        }

        /// <summary>
        /// Main entry point for client stored procedures. The first parameter slot with an empty
        /// name receives the session id, and then every slot from column 0 is sent. Results come
        /// back as one table per result set. SQL errors are sorted into a pdaResult, warnings are
        /// logged through sys_ErrorLogCreation, and the finally block closes the connection in
        /// every case.
        /// </summary>
        public GarrozoDataAccess.pdaResult ExecStoredProc(String ProcName, object[,] Params, ref GarrozoDataCollection ResultData)
        {
            SqlCommand spExecute = new SqlCommand();
            SqlDataReader sqlDataReader;
            int i;
            String ErrorMsg;
            pdaResult pResult;

            object[,] ErrorText;

            // An SQL error that no rule in the SqlException handler classifies still fails the call.
            pResult = pdaResult.pda_SQLERROR;

            if (ResultData != null)
            {
                ResultData.RemoveAll();
            }
            if (strSessionId == "")
            {
                return pdaResult.pda_NODATABASE;
            }
            if (cnApplication == "")
            {
                return pdaResult.pda_NODATABASE;
            }
            // An open failure gives pda_NODATABASE without any message text, unlike
            // ApplicationConnect.
            if (GarrozoConnOpen(cnApplication) != "Success")
            {
                return pdaResult.pda_NODATABASE;
            }
            spExecute.CommandType = CommandType.StoredProcedure;
            spExecute.CommandText = ProcName;
            spExecute.CommandTimeout = 0;
            spExecute.Connection = GarrozoConn;
            try
            {
                // Only the first empty name is replaced: names "", "@id" become "@sessionid",
                // "@id", and the change is written into the caller's array.
                for (i = 0; i <= Params.GetUpperBound(1); i++)
                {
                    if (Params[0, i].ToString() == "")
                    {

                        Params[0, i] = "@sessionid";
                        Params[1, i] = strSessionId;
                        break;
                    }
                }
                // Unlike ApplicationConnect, this loop starts at column 0, so callers fill from 0
                // and can leave one slot empty for the session.
                for (i = 0; i <= Params.GetUpperBound(1); i++)
                {
                    spExecute.Parameters.AddWithValue(Params[0, i].ToString(), Params[1, i]);
                }
                // Other errors from the query itself are caught here and returned as pda_SQLERROR;
                // SQL errors go on to the SqlException handler below.
                try
                {
                    sqlDataReader = spExecute.ExecuteReader();
                    if (sqlDataReader != null)
                    {
                        ResultData = StripDataSets(ref sqlDataReader);
                    }
                    sqlDataReader.Close();
                    return pdaResult.pda_SUCCESS;
                }
                catch (Exception err) when (!(err is SqlException))
                {
                    return pdaResult.pda_SQLERROR;
                }

            }
            catch (SqlException SQLError)
            {
                try
                {
                    // Rows are number, message and log flag; columns start at 1.
                    ErrorText = new object[3, SQLError.Errors.Count + 1];
                    ErrorMsg = "Error(s) - ";
                    for (i = 0; i <= SQLError.Errors.Count - 1; i++)
                    {
                        // Numbers above 55500 are stored with flag "N", so they are not logged,
                        // and are classified by the first five characters of the message text, not
                        // by Number. pda_CRITICAL stays once reached, but a later non-critical
                        // error replaces pda_PERMSERROR with pda_SQLERROR: messages starting
                        // "55518" then "55600" end as pda_SQLERROR.
                        if (SQLError.Errors[i].Number > 55500)
                        {
                            ErrorText[0, i + 1] = SQLError.Errors[i].Number;
                            ErrorText[1, i + 1] = SQLError.Errors[i].Message;
                            ErrorText[2, i + 1] = "N";
                            ErrorMsg = ErrorMsg + SQLError.Errors[i].Number.ToString() + "/r/n/r/n" + SQLError.Errors[i].Message + "/r/n/r/n";
                            if (pResult != pdaResult.pda_CRITICAL)
                            {
                                switch (SQLError.Errors[i].Message.Substring(0, 5))
                                {
                                    case "55519":
                                    case "55522":
                                    case "55534":
                                        pResult = pdaResult.pda_CRITICAL;
                                        break;
                                    case "55518":
                                        pResult = pdaResult.pda_PERMSERROR;
                                        break;
                                    default:
                                        pResult = pdaResult.pda_SQLERROR;
                                        break;
                                }
                            }
                        }
                        else
                        {
                            // Lower numbers are kept only when the message begins with "warning"
                            // in any case; these get flag "Y" and are logged below. Other errors
                            // leave their slot empty, which Convert.ToString turns into "", so the
                            // logging loop skips them.
                            if (SQLError.Errors[i].Message.Substring(0, 7).ToLower() == "warning")
                            {
                                ErrorText[0, i + 1] = SQLError.Errors[i].Number;
                                ErrorText[1, i + 1] = SQLError.Errors[i].Message;
                                ErrorText[2, i + 1] = "Y";
                                ErrorMsg = ErrorMsg + SQLError.Errors[i].Number.ToString() + "/r/n/r/n" + SQLError.Errors[i].Message + "/r/n/r/n";
                                if (pResult != pdaResult.pda_CRITICAL)
                                {
                                    pResult = pdaResult.pda_SQLERROR;
                                }
                            }
                        }
                    }
                    // Logging runs on GarrozoConn, which is still open because the finally block
                    // has not run yet, and uses the fixed session value "Trigger".
                    for (i = 1; i <= ErrorText.GetUpperBound(1); i++)
                    {
                        if (Convert.ToString(ErrorText[2, i]) == "Y")
                        {
                            spParams = new object[2, 5];
                            spParams[0, 1] = "@sessionid";
                            spParams[1, 1] = "Trigger";
                            spParams[0, 2] = "@errorid";
                            spParams[1, 2] = ErrorText[0, i];
                            spParams[0, 3] = "@errorarea";
                            spParams[1, 3] = "SQL Error - " + ProcName;
                            spParams[0, 4] = "@errortext";
                            spParams[1, 4] = ErrorText[1, i];
                            SqlCommand spError = new SqlCommand();

                            spError.CommandType = CommandType.StoredProcedure;
                            spError.CommandText = "sys_ErrorLogCreation";
                            spError.Connection = GarrozoConn;
                            // Slot 0 stays empty, and the inner loop has its own counter so the outer
                            // loop resumes where it stopped.
                            for (int p = 1; p <= spParams.GetUpperBound(1); p++)
                            {
                                spError.Parameters.AddWithValue(spParams[0, p].ToString(), spParams[1, p]);
                            }
                            spError.ExecuteNonQuery();
                            spError.Dispose();
                            spError = null;
                        }
                    }

                    return pResult;
                }
                catch
                {
                    // Any exception during classification or logging, such as Substring on a
                    // message shorter than five or seven characters or a failed log call, returns
                    // the result reached so far.
                    return pResult;
                }
            }
            finally
            {
                GarrozoConnClose();
                spExecute.Dispose();
                spExecute = null;
            }
        }

        /// <summary>
        /// Ends the session through sys_UserDisconnect and ignores every failure, including the
        /// null ResultData left by a failed call. The session id is cleared either way and
        /// pda_SUCCESS is always returned, so application calls give pda_NODATABASE or false until
        /// AppRegister runs again.
        /// </summary>
        public GarrozoDataAccess.pdaResult AppLogout()
        {
            GarrozoDataCollection ResultData = null;
            try
            {
                string Error = "";
                spParams = new object[2, 2];
                spParams[0, 1] = "@sessionid";
                spParams[1, 1] = strSessionId;
                ApplicationConnect("sys_UserDisconnect", spParams, ref ResultData, ref Error);
                ResultData.RemoveAll();
                ResultData = null;
            }
            catch
            {
            }
            strSessionId = "";
            return pdaResult.pda_SUCCESS;
        }
        #endregion
    }
}
