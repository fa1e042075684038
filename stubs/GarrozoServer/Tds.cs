// Part of the back-office stand-in: a small TDS 7.4 endpoint (SQL Server wire protocol, no TLS) in front of the Store.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace GarrozoServer;

/// <summary>
/// Serves a small part of the TDS protocol on a loopback port, with one background thread per
/// connection, answering prelogin, login and RPC requests from the Store. Each request message is
/// read whole. The reply is built in a memory writer and split into packets of the current size. A
/// packet size agreed at login takes effect only after the login reply is sent. Unlike SQL Server,
/// it does not check credentials, has no TLS, and answers SQL batches with an empty DONE without
/// running them.
/// </summary>
sealed class TdsServer : IDisposable
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };   // Latin1_General_CI_AS
    readonly TcpListener listener;
    readonly Store store;
    readonly ConcurrentDictionary<TcpClient, bool> clients = new();
    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    public TdsServer(Store store, int port)
    {
        this.store = store;
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    var c = listener.AcceptTcpClient();
                    clients[c] = true;
                    new Thread(() => Serve(c)) { IsBackground = true }.Start();
                }
            }
            catch { }
        }) { IsBackground = true }.Start();
    }

    public void Dispose()
    {
        listener.Stop();
        foreach (var c in clients.Keys) c.Close();
    }

    void Serve(TcpClient c)
    {
        int size = 4096;
        try
        {
            c.NoDelay = true;
            var s = c.GetStream();
            while (true)
            {
                var (type, m) = Read(s);
                var w = new W();
                int next = size;
                switch (type)
                {
                    case 18: w.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 13, 0, 0x07, 0xD0, 0, 0, 2, 0, 0 }); break;
                    case 16: next = Login(w, m); break;
                    case 3: Rpc(w, m); break;
                    case 6: w.Done(0xFD, 0x20, 0); break;            // attention acknowledged
                    default: w.Done(0xFD, 0, 0); break;              // SQL batch and anything else: empty DONE
                }
                Send(s, w.ToArray(), size);
                size = next;
            }
        }
        catch { }
        finally { clients.TryRemove(c, out _); c.Close(); }
    }

    /// <summary>Reads one message (packets up to the one with the end-of-message bit).</summary>
    static (int, byte[]) Read(Stream s)
    {
        var ms = new MemoryStream();
        var h = new byte[8];
        int type = -1;
        while (true)
        {
            s.ReadExactly(h);
            if (type < 0) type = h[0];
            var b = new byte[(h[2] << 8 | h[3]) - 8];
            s.ReadExactly(b);
            ms.Write(b);
            if ((h[1] & 1) != 0) return (type, ms.ToArray());
        }
    }

    static void Send(Stream s, byte[] d, int size)
    {
        int o = 0;
        byte id = 1;
        do
        {
            int n = Math.Min(size - 8, d.Length - o);
            bool last = o + n >= d.Length;
            s.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, id++, 0 });
            s.Write(d, o, n);
            o += n;
        } while (o < d.Length);
    }

    /// <summary>
    /// Only the packet size and database name are read from the login record, so any user name and
    /// password are accepted, unlike SQL Server, which authenticates them.
    /// </summary>
    static int Login(W w, byte[] m)
    {
        int size = BitConverter.ToInt32(m, 8);
        if (size < 512 || size > 32767) size = 4096;
        string db = Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, 68), BitConverter.ToUInt16(m, 70) * 2);
        Env(w, 1, db == "" ? "master" : db, "master");
        w.Write((byte)0xE3); w.Write((ushort)8); w.Write((byte)7); w.Write((byte)5); w.Write(Collation); w.Write((byte)0);
        Env(w, 4, size.ToString(), "4096");
        const string prog = "Microsoft SQL Server";
        w.Write((byte)0xAD); w.Write((ushort)(10 + prog.Length * 2)); w.Write((byte)1);
        w.Write(new byte[] { 0x74, 0, 0, 4 }); w.BVar(prog); w.Write(new byte[] { 13, 0, 0x07, 0xD0 });
        w.Done(0xFD, 0, 0);
        return size;
    }

    static void Env(W w, byte type, string nv, string ov)
    {
        w.Write((byte)0xE3); w.Write((ushort)(3 + 2 * (nv.Length + ov.Length))); w.Write(type); w.BVar(nv); w.BVar(ov);
    }

    void Rpc(W w, byte[] m)
    {
        string proc = "?";
        try
        {
            var r = new R(m) { P = BitConverter.ToInt32(m, 0) };          // skip ALL_HEADERS
            int nl = r.U16();
            if (nl == 0xFFFF) { int id = r.U16(); proc = id == 10 ? "sp_executesql" : "#" + id; }
            else proc = r.Str(nl);
            r.U16();                                                         // option flags
            var ps = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int n = 0; r.P < m.Length; n++)
            {
                string name = r.Str(r.B());
                r.B();                                                       // status flags
                object v = r.Value();
                ps[name != "" ? name : n == 0 ? "@stmt" : n == 1 ? "@params" : "@p" + n] = v;
            }
            foreach (var rs in store.Exec(proc, ps))
            {
                w.Write((byte)0x81); w.Write((ushort)rs.Names.Length);
                for (int i = 0; i < rs.Names.Length; i++)
                {
                    w.Write(0); w.Write((ushort)1);                          // user type, flags (nullable)
                    switch (rs.Types[i])
                    {
                        case 'f': w.Write(new byte[] { 0x6D, 8 }); break;
                        case 'i': w.Write(new byte[] { 0x26, 4 }); break;
                        case 'd': w.Write(new byte[] { 0x6A, 9, 18, 2 }); break;
                        case 't': w.Write(new byte[] { 0x6F, 8 }); break;
                        case 'b': w.Write((byte)0xA5); w.Write((ushort)8000); break;
                        default: w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(Collation); break;
                    }
                    w.BVar(rs.Names[i]);
                }
                foreach (var row in rs.Rows)
                {
                    w.Write((byte)0xD1);
                    for (int i = 0; i < row.Length; i++) Val(w, rs.Types[i], row[i]);
                }
                w.Done(0xFF, 0x11, rs.Rows.Count, 0xC1);
            }
            w.Write((byte)0x79); w.Write(0);
            w.Done(0xFE, 0, 0);
        }
        catch (Exception e)
        {
            w.BaseStream.SetLength(0);
            string msg = e.Message, srv = "GARROZO";
            w.Write((byte)0xAA); w.Write((ushort)(14 + 2 * (msg.Length + srv.Length + proc.Length)));
            // Every error carries state 1 and class 16, and number 50000 unless a SqlFault
            // supplies one, whatever the failure.
            w.Write(e is SqlFault f ? f.Number : 50000); w.Write((byte)1); w.Write((byte)16);
            w.Write((ushort)msg.Length); w.Write(Encoding.Unicode.GetBytes(msg)); w.BVar(srv); w.BVar(proc); w.Write(1);
            w.Done(0xFE, 2, 0);
        }
    }

    static void Val(W w, char t, object v)
    {
        if (v is null or DBNull) { if (t is 'b' or 's') w.Write((ushort)0xFFFF); else w.Write((byte)0); return; }
        switch (t)
        {
            case 'f': w.Write((byte)8); w.Write(Convert.ToDouble(v)); break;
            case 'i': w.Write((byte)4); w.Write(Convert.ToInt32(v)); break;
            case 'd':
                decimal d = Convert.ToDecimal(v);
                var b = decimal.GetBits(decimal.Truncate(Math.Abs(d) * 100));
                w.Write((byte)9); w.Write((byte)(d < 0 ? 0 : 1)); w.Write(b[0]); w.Write(b[1]);
                break;
            case 't':
                var dt = (DateTime)v;
                w.Write((byte)8); w.Write((dt.Date - new DateTime(1900, 1, 1)).Days);
                w.Write((int)Math.Min(25919999, Math.Round(dt.TimeOfDay.Ticks * 3e-5)));
                break;
            case 'b': var bytes = (byte[])v; w.Write((ushort)bytes.Length); w.Write(bytes); break;
            default:
                var str = Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
                w.Write((ushort)str.Length); w.Write(str);
                break;
        }
    }

    sealed class W : BinaryWriter
    {
        public W() : base(new MemoryStream()) { }
        public byte[] ToArray() => ((MemoryStream)BaseStream).ToArray();
        public void BVar(string s) { Write((byte)s.Length); Write(Encoding.Unicode.GetBytes(s)); }
        public void Done(byte token, ushort status, long count, ushort cmd = 0) { Write(token); Write(status); Write(cmd); Write(count); }
    }

    /// <summary>Reads parameter values (TYPE_INFO + value) from an RPC request.</summary>
    sealed class R(byte[] b)
    {
        public int P;
        public byte B() => b[P++];
        public int U16() => (int)UInt(2);
        public byte[] Bytes(int n) { P += n; return b[(P - n)..P]; }
        public string Str(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));
        public ulong UInt(int n) { ulong v = 0; for (int i = 0; i < n; i++) v |= (ulong)b[P + i] << (8 * i); P += n; return v; }

        public object Value()
        {
            byte t = B();
            int l, sc;
            switch (t)
            {
                case 0x26: B(); l = B(); if (l == 0) return null; ulong v = UInt(l); return l switch { 1 => (long)v, 2 => (short)v, 4 => (int)v, _ => (long)v };
                case 0x6D: B(); l = B(); return l == 0 ? null : l == 4 ? BitConverter.ToSingle(Bytes(4)) : BitConverter.ToDouble(Bytes(8));
                case 0x68: B(); l = B(); return l == 0 ? null : B() != 0;
                case 0x24: B(); l = B(); return l == 0 ? null : new Guid(Bytes(16));
                case 0x6E: B(); l = B(); return l == 0 ? null : (l == 4 ? (int)UInt(4) : (long)(UInt(4) << 32 | UInt(4))) / 10000m;
                case 0x6F:
                    B(); l = B();
                    if (l == 0) return null;
                    if (l == 4) return new DateTime(1900, 1, 1).AddDays(UInt(2)).AddMinutes(UInt(2));
                    return new DateTime(1900, 1, 1).AddDays((int)UInt(4)).AddMilliseconds(Math.Round(UInt(4) / 0.3));
                case 0x28: l = B(); return l == 0 ? null : DateTime.MinValue.AddDays(UInt(3));
                case 0x29: case 0x2A: case 0x2B:
                    sc = B(); l = B();
                    if (l == 0) return null;
                    long tm = (long)UInt(sc <= 2 ? 3 : sc <= 4 ? 4 : 5) * (long)Math.Pow(10, 7 - sc);
                    if (t == 0x29) return new TimeSpan(tm);
                    var dt = DateTime.MinValue.AddDays(UInt(3)).AddTicks(tm);
                    return t == 0x2A ? (object)dt : new DateTimeOffset(dt, TimeSpan.Zero).ToOffset(TimeSpan.FromMinutes((short)UInt(2)));
                case 0x6A: case 0x6C:
                    B(); B(); sc = B(); l = B();
                    if (l == 0) return null;
                    bool pos = B() == 1;
                    var ints = new int[4];
                    Buffer.BlockCopy(Bytes(l - 1), 0, ints, 0, l - 1);
                    return new decimal(ints[0], ints[1], ints[2], !pos, (byte)sc);
                case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
                    int max = U16();
                    bool text = t is not (0xA5 or 0xAD);
                    if (text) P += 5;                                        // collation
                    byte[] d;
                    if (max == 0xFFFF)                                       // PLP
                    {
                        if (UInt(8) == ulong.MaxValue) return null;
                        var ms = new MemoryStream();
                        for (int c; (c = (int)UInt(4)) > 0;) ms.Write(Bytes(c));
                        d = ms.ToArray();
                    }
                    else { l = U16(); if (l == 0xFFFF) return null; d = Bytes(l); }
                    return !text ? d : t is 0xE7 or 0xEF ? Encoding.Unicode.GetString(d) : Encoding.Latin1.GetString(d);
                // Parameter types outside this list are rejected with error 8009, whereas SQL
                // Server accepts them.
                default: throw new SqlFault(8009, $"Unsupported parameter type 0x{t:X2}");
            }
        }
    }
}
