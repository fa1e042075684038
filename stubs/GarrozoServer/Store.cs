// Part of the back-office stand-in: the in-memory store and the vendor's stored procedures computed from it.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace GarrozoServer;

public sealed class Registration { public string DbKey, CompanyName, DBName, DBVersion; public int NumberUsers; }
public sealed class User { public string UserName, Password, LoginName, EMail; }
public sealed class Session { public string Id, User, Host; }
public sealed class Lock { public string Host, Session; }
public sealed class DeviceDatabase { public string User, Info; public double ManId; }
public sealed class Manifest { public double ManifestId; public string Driver, Status = "A"; public List<ManifestLine> Lines = new(); }
public sealed class ManifestLine
{
    public double LineId, AreaId, Boxes = -1;
    public int LineNumber;
    public string CompanyName = "", ContactPhone = "", ContactEmail = "", LineDetail = "", LineStatus = "A", Notes = "",
        OnHoldStatus = "False", AreaCode = "", LineCount = "", Quantity = "", SalesOrders = "", LongLat = "";
    public DateTime ModifiedDT;
    public DateTime? CompletedDT;
    public List<Item> Items = new();
}
public sealed class Item { public int ItemId; public double LineOrder; public string StockCode, ItemDescription, StockUnit, Quantity, CanDelete = "N"; public bool Deleted; }
public sealed class Company { public double CompId, PrimaryContactId; public string AccCode, CompanyName, LocationDetails = "", Phone = "", WebSite = "", EMail = ""; public DateTime Modified; }
public sealed class Contact { public double ContactId, CompId; public string ContactName, DirectPhone = "", Mobile = "", EMail = "", Position = ""; }
public sealed class Journal { public double ActivityId, CompId, ContactId; public string EntrySubject, EntryText, EntryOwner, EntryStatus, EntryType; public DateTime StartDate, EndDate; }
public sealed class StockTakeLine { public double StockTakeId, LineId; public string StockCode, StockDescription, StockUnit; public decimal QtyStockTotal, QtyConfirmTotal; }

/// <summary>A SQL error to send as a TDS ERROR token.</summary>
public sealed class SqlFault(int number, string message) : Exception(message) { public int Number = number; }

/// <summary>One result set; column spec "Name type,..." with type f=float i=int d=decimal(18,2) t=datetime b=varbinary, default nvarchar.</summary>
public sealed class ResultSet
{
    public string[] Names; public char[] Types; public List<object[]> Rows = new();
    public ResultSet(string cols)
    {
        var c = cols.Split(',').Select(x => x.Split(' ')).ToArray();
        Names = c.Select(x => x[0]).ToArray();
        Types = c.Select(x => x.Length > 1 ? x[1][0] : 's').ToArray();
    }
    public void Add(params object[] row) => Rows.Add(row);
}

public sealed class Store
{
    public List<Registration> Registrations = new();
    public List<User> Users = new();
    public List<Manifest> Manifests = new();
    public List<Company> Companies = new();
    public List<Contact> Contacts = new();
    public List<Journal> Journals = new();
    public List<StockTakeLine> StockTake = new();
    public Dictionary<string, Session> Sessions = new();
    public Dictionary<string, Lock> Locks = new();      // key LockKey(areacode, identifier)
    public List<DeviceDatabase> DeviceDatabases = new();
    public List<string> ErrorLog = new();
    public int StockTakesCreated, TdsPort;
    /// <summary>Procedures that raise the given SQL error while they are listed here (set by a test).</summary>
    [JsonIgnore] public Dictionary<string, SqlFault> Faults = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Take this lock around any change or multi-step read from outside.</summary>
    public object Sync { get; } = new();

    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    const StringComparison IC = StringComparison.OrdinalIgnoreCase;

    /// <summary>Parameter names each procedure declares (answers the INFORMATION_SCHEMA query).</summary>
    public static readonly Dictionary<string, string> Procs = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ctrl_AppRegister"] = "@dbkey",
        ["sys_AndroidUserConnect"] = "@sessionid,@user,@password,@num,@host,@langcode",
        ["sys_UserDisconnect"] = "@sessionid",
        ["sys_ErrorLogCreation"] = "@sessionid,@errorid,@errorarea,@errortext",
        ["app_CustomerList"] = "@sessionid,@update",
        ["app_ContactList"] = "@sessionid,@compid,@contactid",
        ["app_JournalList"] = "@sessionid,@compid,@contactid,@subview",
        ["app_UpdateCompany"] = "@sessionid,@acccode,@companyname,@phone,@website,@compid",
        ["app_UpdateContact"] = "@sessionid,@contactname,@phone,@mobile,@email,@contactid",
        ["app_CheckLockingStatus"] = "@sessionid,@identifier,@areacode",
        ["app_CreateLockingStatus"] = "@sessionid,@identifier,@areacode,@locked,@host",
        ["app_GetDeviceDatabase"] = "@sessionid,@user,@dbinfo,@manid",
        ["pod_ManifestLoad"] = "@sessionid",
        ["pod_ManifestLineLoad"] = "@sessionid",
        ["pod_ManifestStatusCheck"] = "@sessionid,@manid",
        ["pod_ManifestStatusUpdate"] = "@sessionid,@manid,@status",
        ["pod_ManifestLineComplete"] = "@sessionid,@manLineid,@notes,@datecompleted,@lineids",
        ["pod_ManifestNotesUpdate"] = "@sessionid,@lineid,@notes",
        ["pod_StockTakeLoad"] = "@sessionid",
        ["pod_CreateStockTake"] = "@sessionid",
    };

    public static Store Load(string path) =>
        JsonSerializer.Deserialize<Store>(File.ReadAllText(path), new JsonSerializerOptions { IncludeFields = true, ReadCommentHandling = JsonCommentHandling.Skip });

    public static string LockKey(string areaCode, double identifier) => areaCode + "|" + identifier.ToString("R", Inv);

    /// <summary>Takes (host not null) or clears (host null) a lock, e.g. as another device.</summary>
    public void SetLock(string areaCode, double identifier, string host)
    {
        lock (Sync)
            if (host == null) Locks.Remove(LockKey(areaCode, identifier));
            else Locks[LockKey(areaCode, identifier)] = new Lock { Host = host };
    }

    /// <summary>The driver's active (not completed) manifest, or null.</summary>
    public Manifest ActiveManifest(string driver) =>
        Manifests.Find(m => string.Equals(m.Driver, driver, IC) && m.Status != "T");

    public ManifestLine FindLine(double lineId) => Manifests.SelectMany(m => m.Lines).FirstOrDefault(l => l.LineId == lineId);

    static string S(Dictionary<string, object> p, string k) =>
        p.TryGetValue(k, out var v) && v is not null and not DBNull ? Convert.ToString(v, Inv) : "";
    static double D(Dictionary<string, object> p, string k) =>
        p.TryGetValue(k, out var v) && v is not null and not DBNull ? Convert.ToDouble(v, Inv) : -1;
    static string Sp(string s) => string.IsNullOrWhiteSpace(s) ? " " : s;   // the app marks a missing value with one space

    /// <summary>Runs a procedure (or sp_executesql) and returns its result sets; throws SqlFault.</summary>
    public List<ResultSet> Exec(string proc, Dictionary<string, object> p)
    {
        // Every procedure runs under the single Sync lock, so calls arriving on several
        // connections take turns, where SQL Server would run them side by side.
        lock (Sync)
        {
            if (proc.Equals("sp_executesql", IC)) return Query(S(p, "@stmt"), p);
            if (!Procs.ContainsKey(proc)) throw new SqlFault(2812, $"Could not find stored procedure '{proc}'.");
            if (Faults.TryGetValue(proc, out var fault)) throw fault;
            Session s = null;
            if (!(proc.Equals("ctrl_AppRegister", IC) || proc.Equals("sys_AndroidUserConnect", IC) || proc.Equals("sys_ErrorLogCreation", IC))
                && !Sessions.TryGetValue(S(p, "@sessionid"), out s))
                throw new SqlFault(50000, "Session is not valid - please log in again");
            var r = new List<ResultSet>();
            ResultSet rs;
            switch (proc.ToLowerInvariant())
            {
                case "ctrl_appregister":
                    r.Add(rs = new ResultSet("ConnStr,CompanyName,DBName,DBVersion,NumberUsers i"));
                    var g = Registrations.Find(x => x.DbKey == S(p, "@dbkey"));
                    if (g != null)
                        rs.Add($"Data Source=127.0.0.1,{TdsPort};Initial Catalog={g.DBName};uid=app;pwd=app;Persist Security Info=False",
                            g.CompanyName, g.DBName, g.DBVersion, g.NumberUsers);
                    break;
                case "sys_androiduserconnect":
                    r.Add(rs = new ResultSet("Message,LoginName,EMail"));
                    var u = Users.Find(x => string.Equals(x.UserName, S(p, "@user"), IC) && x.Password == S(p, "@password"));
                    if (u == null) rs.Add("Invalid User Name Or Password", "", "");
                    else
                    {
                        Sessions[S(p, "@sessionid")] = new Session { Id = S(p, "@sessionid"), User = u.UserName, Host = S(p, "@host") };
                        rs.Add("Authenticated", u.LoginName, u.EMail);
                    }
                    break;
                case "sys_userdisconnect": Sessions.Remove(s.Id); break;
                case "sys_errorlogcreation": ErrorLog.Add(S(p, "@errorid") + " " + S(p, "@errorarea") + ": " + S(p, "@errortext")); break;
                case "pod_manifestload":
                    r.Add(rs = new ResultSet("ManifestId f,LineId f,LineNumber i,CompanyName,ContactPhone,ContactEmail,LineDetail,LineStatus,ModifiedDT t,"
                        + "Notes,Signature b,OnHoldStatus,AreaId f,AreaCode,LineCount,Quantity,Boxes f,SalesOrders,LongLat"));
                    var m = ActiveManifest(s.User);
                    if (m != null)
                        foreach (var l in m.Lines)
                            rs.Add(m.ManifestId, l.LineId, l.LineNumber, l.CompanyName, l.ContactPhone, l.ContactEmail, l.LineDetail, l.LineStatus,
                                l.ModifiedDT, l.Notes, null, l.OnHoldStatus, l.AreaId, l.AreaCode, l.LineCount, l.Quantity, l.Boxes, l.SalesOrders, l.LongLat);
                    break;
                case "pod_manifestlineload":
                    r.Add(rs = new ResultSet("ID f,ManLineID f,LineID,StockCode,ItemDescription,StockUnit,Quantity,LineOrder f,ManifestId f,CanDelete"));
                    m = ActiveManifest(s.User);
                    if (m != null)
                        foreach (var l in m.Lines)
                            foreach (var i in l.Items.Where(i => !i.Deleted))
                                rs.Add(l.AreaId, l.LineId, i.ItemId.ToString(Inv), i.StockCode, i.ItemDescription, i.StockUnit, i.Quantity, i.LineOrder, m.ManifestId, i.CanDelete);
                    break;
                case "pod_manifeststatuscheck":
                    r.Add(rs = new ResultSet("LineId f,OnHoldStatus,Status"));
                    m = Manifests.Find(x => x.ManifestId == D(p, "@manid"));
                    if (m != null) foreach (var l in m.Lines) rs.Add(l.LineId, l.OnHoldStatus, m.Status);
                    break;
                case "pod_manifeststatusupdate":
                    m = Manifests.Find(x => x.ManifestId == D(p, "@manid"));
                    if (m != null) m.Status = S(p, "@status");
                    break;
                case "pod_manifestlinecomplete":
                    var line = FindLine(D(p, "@manLineid"));
                    if (line == null) break;
                    line.LineStatus = "T";
                    line.Notes = S(p, "@notes");
                    line.CompletedDT = p.TryGetValue("@datecompleted", out var dc) && dc is DateTime dt ? dt : DateTime.Now;
                    line.ModifiedDT = DateTime.Now;
                    var ids = S(p, "@lineids").Split('|', StringSplitOptions.RemoveEmptyEntries);
                    foreach (var i in line.Items) if (ids.Contains(i.ItemId.ToString(Inv))) i.Deleted = true;
                    break;
                case "pod_manifestnotesupdate":
                    line = FindLine(D(p, "@lineid"));
                    if (line != null) line.Notes = S(p, "@notes");
                    break;
                case "app_customerlist":
                    r.Add(rs = new ResultSet("CompId f,AccCode,CompanyName,LocationDetails,PrimaryContact,PrimaryContactId f,Phone,WebSite,EMail"));
                    var since = p.TryGetValue("@update", out var up) && up is DateTime ud ? ud : DateTime.MinValue;
                    foreach (var c in Companies.Where(c => c.Modified > since))
                        rs.Add(c.CompId, c.AccCode, c.CompanyName, c.LocationDetails, Contacts.Find(x => x.ContactId == c.PrimaryContactId)?.ContactName ?? "",
                            c.PrimaryContactId, c.Phone, c.WebSite, c.EMail);
                    break;
                case "app_updatecompany":
                    var co = Companies.Find(x => x.CompId == D(p, "@compid"));
                    if (co == null) break;
                    (co.AccCode, co.CompanyName, co.Phone, co.WebSite, co.Modified) = (S(p, "@acccode"), S(p, "@companyname"), S(p, "@phone"), S(p, "@website"), DateTime.Now);
                    break;
                case "app_contactlist":
                    r.Add(rs = new ResultSet("ContactId f,CompId f,ContactName,DirectPhone,Mobile,EMail,Position,IsPhoneActive,IsEmailActive,PhoneButtonColor,EmailButtonColor"));
                    double cid = D(p, "@compid"), kid = D(p, "@contactid");
                    foreach (var c in Contacts.Where(c => (cid == -1 || c.CompId == cid) && (kid == -1 || c.ContactId == kid)))
                    {
                        bool ph = !string.IsNullOrWhiteSpace(c.DirectPhone), em = !string.IsNullOrWhiteSpace(c.EMail);
                        rs.Add(c.ContactId, c.CompId, c.ContactName, Sp(c.DirectPhone), Sp(c.Mobile), Sp(c.EMail), c.Position,
                            ph ? "True" : "False", em ? "True" : "False", ph ? "#70cbd1" : "#D3D3D3", em ? "#70cbd1" : "#D3D3D3");
                    }
                    break;
                case "app_updatecontact":
                    var ct = Contacts.Find(x => x.ContactId == D(p, "@contactid"));
                    if (ct == null) break;
                    (ct.ContactName, ct.DirectPhone, ct.Mobile, ct.EMail) = (S(p, "@contactname"), S(p, "@phone").Trim(), S(p, "@mobile").Trim(), S(p, "@email").Trim());
                    break;
                case "app_journallist":
                    r.Add(rs = new ResultSet("ActivityId f,CompId f,ContactId f,EntrySubject,EntryText,EntryOwner,StartDate t,EndDate t,EntryStatus,Day,Month,EntryType"));
                    cid = D(p, "@compid"); kid = D(p, "@contactid");
                    foreach (var j in Journals.Where(j => (cid == -1 || j.CompId == cid) && (kid == -1 || j.ContactId == kid)))
                        rs.Add(j.ActivityId, j.CompId, j.ContactId, j.EntrySubject, j.EntryText, j.EntryOwner, j.StartDate, j.EndDate, j.EntryStatus,
                            j.StartDate.Day.ToString(Inv), j.StartDate.ToString("MMM", Inv).ToUpperInvariant(), j.EntryType);
                    break;
                case "app_checklockingstatus":
                    r.Add(rs = new ResultSet("Locked"));
                    Locks.TryGetValue(LockKey(S(p, "@areacode"), D(p, "@identifier")), out var lk);
                    rs.Add(lk != null && lk.Host != s.Host && lk.Session != s.Id ? "Y" : "N");
                    break;
                case "app_createlockingstatus":
                    var key = LockKey(S(p, "@areacode"), D(p, "@identifier"));
                    var host = S(p, "@host") is "" ? s.Host : S(p, "@host");
                    bool own = !Locks.TryGetValue(key, out lk) || lk.Host == host || lk.Session == s.Id;
                    if (S(p, "@locked") == "Y") { if (own) Locks[key] = new Lock { Host = host, Session = s.Id }; }
                    else if (own) Locks.Remove(key);
                    break;
                case "app_getdevicedatabase":
                    DeviceDatabases.Add(new DeviceDatabase { User = S(p, "@user"), Info = S(p, "@dbinfo"), ManId = D(p, "@manid") });
                    break;
                case "pod_stocktakeload":
                    r.Add(rs = new ResultSet("StockTakeId f,StockCode,StockDescription,StockUnit,QtyStockTotal d,QtyConfirmTotal d,LineId f"));
                    foreach (var t in StockTake) rs.Add(t.StockTakeId, t.StockCode, t.StockDescription, t.StockUnit, t.QtyStockTotal, t.QtyConfirmTotal, t.LineId);
                    break;
                case "pod_createstocktake": StockTakesCreated++; break;
            }
            return r;
        }
    }

    /// <summary>The two catalogue queries the app sends through sp_executesql.</summary>
    List<ResultSet> Query(string stmt, Dictionary<string, object> p)
    {
        // Only two statement texts are understood: runs of whitespace are folded to one space and
        // the text is compared case-insensitively. Anything else raises error 102, whereas SQL
        // Server would parse and run any valid statement passed to sp_executesql.
        var t = Regex.Replace(stmt.Trim(), @"\s+", " ");
        var proc = Procs.Keys.FirstOrDefault(k => k.Equals(S(p, "@procname"), IC));
        ResultSet rs;
        if (t.Equals("SELECT DISTINCT SPECIFIC_NAME FROM INFORMATION_SCHEMA.PARAMETERS WHERE PARAMETER_NAME = @paramname AND SPECIFIC_NAME = @procname", IC))
        {
            rs = new ResultSet("SPECIFIC_NAME");
            if (proc != null && Procs[proc].Split(',').Contains(S(p, "@paramname"), StringComparer.OrdinalIgnoreCase)) rs.Add(proc);
        }
        else if (t.Equals("SELECT * FROM sys.procedures WHERE name = @procname", IC))
        {
            // SELECT * here yields only name and object_id, and object_id is 1000 plus the name's
            // position in Procs.Keys, while SQL Server's sys.procedures returns many more columns
            // and an object_id the server assigns.
            rs = new ResultSet("name,object_id i");
            if (proc != null) rs.Add(proc, 1000 + Procs.Keys.ToList().IndexOf(proc));
        }
        else throw new SqlFault(102, "Incorrect syntax near '" + stmt + "'.");
        return [rs];
    }
}
