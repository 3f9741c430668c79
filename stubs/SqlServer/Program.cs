// SQL Server stand-in for this project (TDS over SQLite), written for it: accepts System.Data.SqlClient
// connections on 127.0.0.1 and keeps each database (the login's Initial Catalog) in <data folder>/<name>.db.
// Usage: dotnet run --project stubs/SqlServer -- <data folder> [port]
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

static class Program
{
    static void Main(string[] args)
    {
        if (args.Length < 1) { Console.Error.WriteLine("usage: SqlServer <data folder> [port]"); Environment.Exit(2); }
        var folder = Path.GetFullPath(args[0]); Directory.CreateDirectory(folder);
        int port = args.Length > 1 ? int.Parse(args[1]) : 1433;
        var listener = new TcpListener(IPAddress.Loopback, port); listener.Start();
        Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}, databases in {folder}");
        while (true)
        {
            var c = listener.AcceptTcpClient();
            new Thread(() => new Session(c, folder).Run()) { IsBackground = true }.Start();
        }
    }
}

// One client connection: TDS messages in, token streams out.
sealed class Session(TcpClient client, string folder)
{
    NetworkStream s; Engine db; int packet = 4096;

    public void Run()
    {
        try
        {
            client.NoDelay = true; s = client.GetStream();
            while (Read(out var type, out var status) is { } d) Handle(type, status, d);
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException) { }
        catch (Exception e) { Console.Error.WriteLine(e); }
        finally { db?.Dispose(); client.Close(); }
    }

    byte[] Read(out byte type, out byte status)
    {
        var ms = new MemoryStream(); type = status = 0; var h = new byte[8];
        for (bool first = true; ; first = false)
        {
            if (!Fill(h)) return null;
            if (first) { type = h[0]; status = h[1]; }
            var body = new byte[(h[2] << 8 | h[3]) - 8];
            if (!Fill(body)) return null;
            ms.Write(body);
            if ((h[1] & 1) != 0) return ms.ToArray();
        }
    }

    bool Fill(byte[] b)
    {
        for (int n = 0, r; n < b.Length; n += r) if ((r = s.Read(b, n, b.Length - n)) <= 0) return false;
        return true;
    }

    void Send(byte[] d)
    {
        int max = packet - 8, off = 0; byte id = 1;
        do
        {
            int n = Math.Min(max, d.Length - off); var p = new byte[n + 8];
            p[0] = 4; p[1] = (byte)(off + n >= d.Length ? 1 : 0); p[2] = (byte)((n + 8) >> 8); p[3] = (byte)(n + 8); p[6] = id++;
            Buffer.BlockCopy(d, off, p, 8, n); s.Write(p); off += n;
        } while (off < d.Length);
    }

    void Handle(byte type, byte status, byte[] d)
    {
        var o = new TdsOut();
        if ((status & 0x08) != 0) db?.Reset(true);       // RESETCONNECTION
        else if ((status & 0x10) != 0) db?.Reset(false); // RESETCONNECTIONSKIPTRAN
        switch (type)
        {
            case 18: Send(PreLogin()); return;
            case 16: Guard(o, () => Login(d, o)); Send(o.ToArray()); packet = next; return;
            case 6: o.Done(0xFD, 0x20, 0, 0); break; // attention: acknowledge
            case 1: Guard(o, () => { var r = new TdsIn(d); r.SkipHeaders(); db.Run(Encoding.Unicode.GetString(d, r.Pos, d.Length - r.Pos), [], o, false); }); break;
            case 3: Guard(o, () => Rpc(d, o), 0xFE); break;
            case 14: Guard(o, () => Tm(d, o)); break;
            default: o.Error(50000, 16, $"TDS message type {type} is not supported by this SQL Server stand-in."); o.Done(0xFD, 2, 0, 0); break;
        }
        Send(o.ToArray());
    }

    void Guard(TdsOut o, Action a, int done = 0xFD)
    {
        try { a(); o.Done(done, 0, 0, 0); }
        catch (Exception e)
        {
            var err = e as SqlError ?? (e is SqliteException se ? Engine.Map(se) : new SqlError(50000, e.InnerException?.Message ?? e.Message));
            o.Error(err.Number, err.Class, err.Message);
            o.Done(done, 2, 0, 0);
        }
    }

    /// <summary>
    /// The prelogin reply always offers no encryption (ENCRYPT_NOT_SUP), where SQL Server can
    /// negotiate TLS, so a client whose connection string requires encryption fails during prelogin
    /// instead of connecting.
    /// </summary>
    static byte[] PreLogin()
    {
        (int id, byte[] v)[] opts = [(0, [12, 0, 0x07, 0xD0, 0, 0]), (1, [2]), (2, [0]), (3, [0, 0, 0, 0]), (4, [0])]; // ENCRYPTION: ENCRYPT_NOT_SUP
        var o = new TdsOut(); int off = opts.Length * 5 + 1;
        foreach (var (id, v) in opts) { o.B(id); o.B(off >> 8); o.B(off & 0xFF); o.B(0); o.B(v.Length); off += v.Length; }
        o.B(0xFF);
        foreach (var (_, v) in opts) o.Bytes(v);
        return o.ToArray();
    }

    int next = 4096;
    void Login(byte[] d, TdsOut o)
    {
        var r = new TdsIn(d);
        r.Pos = 4; uint tds = (uint)r.I32(); int size = r.I32();
        r.Pos = 68; int off = r.U16(), len = r.U16(); r.Pos = off;
        var name = string.Concat((len > 0 ? r.Chars(len) : "master").Where(c => char.IsLetterOrDigit(c) || c is '_' or '-')); // any login is accepted
        try { db = new Engine(Path.Combine(folder, name + ".db")); }
        catch (Exception e) { throw new SqlError(4060, $"Cannot open database \"{name}\" requested by the login. {e.Message}", 11); }
        next = Math.Clamp(size, 512, 32767);
        o.Env(1, name, "master"); o.Env(7, TdsOut.Collation, []); o.Env(2, "us_english", "");
        o.LoginAck(tds); o.Env(4, next.ToString(), "4096");
    }

    void Rpc(byte[] d, TdsOut o)
    {
        var r = new TdsIn(d); r.SkipHeaders();
        int n = r.U16(); var proc = n == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "#proc") : r.Chars(n);
        r.U16(); // option flags
        var vals = new List<(string name, object v)>();
        while (!r.End) { var pn = r.Chars(r.U8()); r.U8(); vals.Add((pn, r.Value())); }
        // Only sp_executesql is run; any other procedure name gives error 2812, where SQL Server
        // would run the stored procedure of that name.
        if (!proc.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase)) throw new SqlError(2812, $"Could not find stored procedure '{proc}'.");
        var p = new Dictionary<string, object>();
        foreach (var (pn, v) in vals.Skip(2)) p[pn.ToLowerInvariant()] = v;
        db.Run(Col.Str(vals[0].v), p, o, true);
        o.ReturnStatus(0);
    }

    // Transaction-manager request (SqlConnection.BeginTransaction, TransactionScope).
    void Tm(byte[] d, TdsOut o)
    {
        var r = new TdsIn(d); r.SkipHeaders();
        int req = r.U16();
        if (req == 5) { db.Begin(o); return; }
        if (req is 7 or 8)
        {
            r.Chars(r.U8()); int flags = r.U8();
            if (req == 7) db.Commit(o, true); else db.Rollback(o);
            if ((flags & 1) != 0) db.Begin(o);
            return;
        }
        // SAVE TRANSACTION keeps no savepoint here, so a later rollback cannot return to it and
        // goes back to the start of the transaction, where SQL Server would undo only the work
        // after the savepoint.
        if (req == 9) return; // save transaction: nothing to keep
        if (req == 1 && r.U16() == 0) return; // propagate with no cookie: SqlConnection.EnlistTransaction(null) leaves no transaction
        throw new SqlError(8501, "Distributed transactions are not supported by this SQL Server stand-in.");
    }
}
