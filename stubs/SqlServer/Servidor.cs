// Stand-in de SQL Server (que no corre en estas máquinas): escucha TDS 7.4 en 127.0.0.1, pasa cada
// sentencia a un archivo SQLite (Microsoft.Data.Sqlite) y responde en TDS. Solo lo que
// Microsoft.Data.SqlClient usa con Encrypt=False, y solo el T-SQL que usa el proyecto.
// Uso: dotnet run --project stubs/SqlServer -- [puerto=1433] [archivo=fum.db] [schema.sql]
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Stubs.SqlServer;

public sealed class Servidor
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    // T-SQL del proyecto → SQLite
    static readonly (string, string)[] Traducciones = { (@"\bisnull\(", "ifnull("), (@"\bscope_identity\(\)", "last_insert_rowid()"),
        (@"\b(big)?int\s+identity\s*\(\s*\d+\s*,\s*\d+\s*\)", "integer") };
    readonly SqliteConnection db;
    readonly TcpListener oyente;
    public int Puerto => ((IPEndPoint)oyente.LocalEndpoint).Port;

    public static void Main(string[] a)
    {
        var s = new Servidor(a.Length > 0 ? int.Parse(a[0]) : 1433, a.Length > 1 ? a[1] : "fum.db",
            a.Length > 2 ? a[2] : Path.Combine(AppContext.BaseDirectory, "schema.sql"));
        Console.WriteLine($"SQL Server (stand-in) en 127.0.0.1:{s.Puerto}");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Crea las tablas de schema.sql cuando el archivo es nuevo y empieza a escuchar (puerto 0: uno libre).</summary>
    public Servidor(int puerto, string archivo, string schema)
    {
        bool nuevo = !File.Exists(archivo);
        db = new SqliteConnection($"Data Source={archivo}");
        db.Open();
        if (nuevo) { using var c = db.CreateCommand(); c.CommandText = TSql(File.ReadAllText(schema)); c.ExecuteNonQuery(); }
        oyente = new TcpListener(IPAddress.Loopback, puerto);
        oyente.Start();
        _ = Task.Run(async () => { while (true) { var c = await oyente.AcceptTcpClientAsync(); _ = Task.Run(() => Atender(c)); } });
    }

    static string TSql(string sql) => Traducciones.Aggregate(sql, (s, t) => Regex.Replace(s, t.Item1, t.Item2, RegexOptions.IgnoreCase));

    async Task Atender(TcpClient cli)
    {
        using var _ = cli;
        var s = cli.GetStream();
        try
        {
            while (true)
            {
                var (tipo, m) = await Leer(s);
                var r = new Salida();
                switch (tipo)
                {
                    case 0x12: r.Write(new byte[] { 0, 0, 16, 0, 6, 1, 0, 22, 0, 1, 4, 0, 23, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2, 0 }); break; // PRELOGIN: sin cifrado
                    // The login packet is never read, so any user name and password connect. SQL
                    // Server, by contrast, checks the credentials and refuses unknown logins.
                    case 0x10: Login(r); break;
                    case 0x01: Ejecutar(r, Encoding.Unicode.GetString(m, BitConverter.ToInt32(m), m.Length - BitConverter.ToInt32(m)), null, false); break;
                    case 0x03: Rpc(r, m); break;
                    // Here attention only gets an acknowledging DONE and nothing is cancelled. SQL
                    // Server stops the running batch.
                    case 0x06: r.Done(0xFD, 0x20, 0, 0); break; // atención
                    default: return;
                }
                await Enviar(s, r.ToArray());
            }
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException) { }
    }

    /// <summary>Un mensaje entero: paquetes hasta el de estado 0x01 (último); el bit de reset (0x08) no pide nada aquí.</summary>
    static async Task<(byte, byte[])> Leer(Stream s)
    {
        var ms = new MemoryStream(); var h = new byte[8];
        do
        {
            await s.ReadExactlyAsync(h);
            var p = new byte[(h[2] << 8 | h[3]) - 8];
            await s.ReadExactlyAsync(p);
            ms.Write(p);
        } while ((h[1] & 1) == 0);
        return (h[0], ms.ToArray());
    }

    static async Task Enviar(Stream s, byte[] d)
    {
        int n = 0; byte id = 1;
        do
        {
            int len = Math.Min(4096 - 8, d.Length - n);
            await s.WriteAsync(new byte[] { 4, (byte)(n + len == d.Length ? 1 : 0), (byte)((len + 8) >> 8), (byte)(len + 8), 0, 0, id++, 0 });
            await s.WriteAsync(d.AsMemory(n, len));
            n += len;
        } while (n < d.Length);
    }

    static void Login(Salida r)
    {
        r.Token(0xE3, b => b.Write(new byte[] { 7, 5, 9, 4, 0xD0, 0, 0x34, 0 })); // ENVCHANGE intercalación
        r.Token(0xE3, b => { b.Write((byte)4); b.BV("4096"); b.BV("4096"); });   // ENVCHANGE tamaño de paquete
        r.Token(0xAD, b => { b.Write(new byte[] { 1, 0x74, 0, 0, 4 }); b.BV("stub"); b.Write(new byte[] { 16, 0, 0, 0 }); }); // LOGINACK TDS 7.4
        r.Done(0xFD, 0, 0, 0);
    }

    /// <summary>sp_executesql: @stmt, la declaración de parámetros, y los valores por nombre.</summary>
    void Rpc(Salida r, byte[] m)
    {
        var l = new BinaryReader(new MemoryStream(m));
        l.BaseStream.Position = BitConverter.ToInt32(m);
        int n = l.ReadUInt16();
        if (n == 0xFFFF) l.ReadUInt16(); else l.ReadBytes(2 * n);
        l.ReadUInt16();
        string sql = ""; var ps = new List<SqliteParameter>();
        for (int i = 0; l.BaseStream.Position < m.Length; i++)
        {
            var nombre = Encoding.Unicode.GetString(l.ReadBytes(2 * l.ReadByte()));
            l.ReadByte();
            var v = Valor(l);
            // Only the statement and the named values are used; the parameter declaration string
            // is skipped. sp_executesql in SQL Server converts each value to its declared type.
            if (i == 0) sql = (string)v; else if (i > 1) ps.Add(new SqliteParameter(nombre, v));
        }
        Ejecutar(r, sql, ps, true);
    }

    static object Valor(BinaryReader l)
    {
        byte t = l.ReadByte();
        switch (t)
        {
            case 0x26: case 0x68: case 0x6D: case 0x6F: // INTN, BITN, FLTN, DATETIMN
            {
                l.ReadByte(); int n = l.ReadByte();
                if (n == 0) return DBNull.Value;
                var b = l.ReadBytes(n);
                return t switch
                {
                    0x26 => n switch { 1 => b[0], 2 => BitConverter.ToInt16(b), 4 => BitConverter.ToInt32(b), _ => BitConverter.ToInt64(b) },
                    0x68 => b[0] != 0,
                    0x6D => n == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b),
                    _ => (object)new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b)).AddMilliseconds(BitConverter.ToUInt32(b, 4) / 0.3)
                };
            }
            case 0x6A: case 0x6C: // DECIMALN, NUMERICN: SQLite lo guardaría como texto, va como double
            {
                l.ReadBytes(2); byte escala = l.ReadByte(); int n = l.ReadByte();
                if (n == 0) return DBNull.Value;
                bool negativo = l.ReadByte() == 0; var b = l.ReadBytes(n - 1).Concat(new byte[16]).ToArray();
                return (double)new decimal(BitConverter.ToInt32(b), BitConverter.ToInt32(b, 4), BitConverter.ToInt32(b, 8), negativo, escala);
            }
            case 0xE7: case 0x63: // NVARCHAR (PLP si es max), NTEXT
            {
                int max = t == 0x63 ? l.ReadInt32() : l.ReadUInt16(); l.ReadBytes(5);
                byte[] d;
                if (t == 0x63) { int n = l.ReadInt32(); if (n < 0) return DBNull.Value; d = l.ReadBytes(n); }
                else if (max != 0xFFFF) { int n = l.ReadUInt16(); if (n == 0xFFFF) return DBNull.Value; d = l.ReadBytes(n); }
                else
                {
                    if (l.ReadUInt64() == ulong.MaxValue) return DBNull.Value;
                    var ms = new MemoryStream();
                    for (int n; (n = l.ReadInt32()) > 0;) ms.Write(l.ReadBytes(n));
                    d = ms.ToArray();
                }
                return Encoding.Unicode.GetString(d);
            }
            default: throw new NotSupportedException($"Tipo TDS 0x{t:X2}");
        }
    }

    /// <summary>Cada conjunto de filas con su DONE(INPROC); los errores de SQLite como ERROR + DONE con el bit de error.</summary>
    void Ejecutar(Salida r, string sql, List<SqliteParameter>? ps, bool rpc)
    {
        byte done = rpc ? (byte)0xFF : (byte)0xFD; ushort est; long n = 0;
        // All clients share one SQLite connection and run one statement at a time under this lock,
        // so they have no separate sessions as they would in SQL Server.
        lock (db)
            try
            {
                using var c = db.CreateCommand();
                c.CommandText = TSql(sql);
                if (ps != null) c.Parameters.AddRange(ps);
                using var rd = c.ExecuteReader();
                do { if (rd.FieldCount > 0) Resultado(r, rd, done); } while (rd.NextResult());
                n = rd.RecordsAffected;
                est = (ushort)(n >= 0 ? 0x10 : 0);
            }
            catch (Exception e) { r.Error(e.Message); est = 2; }
        if (!rpc) { r.Done(0xFD, est, 0, n); return; }
        r.Done(0xFF, (ushort)(est | 1), 0, n);
        r.Write((byte)0x79); r.Write(0); // RETURNSTATUS
        r.Done(0xFE, (ushort)(est & 2), 0, 0);
    }

    /// <summary>
    /// Tipo de cada columna: el declarado en la tabla, si no el de sus valores (SQLite da uno por fila).
    /// int → int, otros enteros → bigint, float/real → float, decimal, fechas → datetime, el resto nvarchar.
    /// </summary>
    static void Resultado(Salida r, SqliteDataReader rd, byte done)
    {
        int n = rd.FieldCount; var filas = new List<object?[]>(); var tipos = new string?[n];
        while (rd.Read())
        {
            var f = new object?[n];
            for (int i = 0; i < n; i++) if (!rd.IsDBNull(i)) { f[i] = rd.GetValue(i); tipos[i] ??= rd.GetDataTypeName(i); }
            filas.Add(f);
        }
        var k = new char[n]; var esc = new byte[n];
        r.Write((byte)0x81); r.Write((ushort)n);
        for (int i = 0; i < n; i++)
        {
            // A column is described from its SQLite type only, as int, bigint, bit, float,
            // decimal(38, s), datetime or nvarchar(4000). SQL Server reports the column's real
            // type, length and precision.
            string t = (tipos[i] ?? Declarado(rd, i)).ToLowerInvariant();
            k[i] = t == "int" ? 'i' : t.Contains("int") ? 'l' : t == "bit" ? 'b' : t is "float" or "real" ? 'f' : t is "decimal" or "numeric" ? 'd' : t.Contains("date") ? 't' : 's';
            if (k[i] == 'd') esc[i] = (byte)filas.Select(f => f[i] == null ? 0 : decimal.GetBits(Convert.ToDecimal(f[i], Inv))[3] >> 16 & 0xFF).DefaultIfEmpty(0).Max();
            r.Write(0); r.Write((ushort)1); // UserType, nullable
            r.Write(k[i] switch
            {
                'i' => new byte[] { 0x26, 4 }, 'l' => new byte[] { 0x26, 8 }, 'b' => new byte[] { 0x68, 1 }, 'f' => new byte[] { 0x6D, 8 },
                'd' => new byte[] { 0x6A, 17, 38, esc[i] }, 't' => new byte[] { 0x6F, 8 },
                _ => new byte[] { 0xE7, 0x40, 0x1F, 9, 4, 0xD0, 0, 0x34 } // nvarchar(4000)
            });
            r.BV(rd.GetName(i));
        }
        foreach (var f in filas)
        {
            r.Write((byte)0xD1);
            for (int i = 0; i < n; i++)
            {
                var v = f[i];
                if (v == null) { r.Write(k[i] == 's' ? new byte[] { 0xFF, 0xFF } : new byte[] { 0 }); continue; }
                switch (k[i])
                {
                    case 'i': r.Write((byte)4); r.Write(Convert.ToInt32(v, Inv)); break;
                    case 'l': r.Write((byte)8); r.Write(Convert.ToInt64(v, Inv)); break;
                    case 'b': r.Write((byte)1); r.Write(Convert.ToBoolean(v, Inv)); break;
                    case 'f': r.Write((byte)8); r.Write(Convert.ToDouble(v, Inv)); break;
                    case 'd':
                        var d = Convert.ToDecimal(v, Inv); var m = new BigInteger(Math.Round(Math.Abs(d) * (decimal)Math.Pow(10, esc[i]))).ToByteArray();
                        r.Write((byte)17); r.Write((byte)(d < 0 ? 0 : 1)); r.Write(m); r.Write(new byte[16 - m.Length]); break;
                    case 't':
                        var t = v as DateTime? ?? DateTime.Parse(Convert.ToString(v, Inv)!, Inv);
                        r.Write((byte)8); r.Write((t.Date - new DateTime(1900, 1, 1)).Days); r.Write((uint)Math.Round(t.TimeOfDay.TotalMilliseconds * 0.3)); break;
                    default: var s = Encoding.Unicode.GetBytes(Convert.ToString(v, Inv)!); r.Write((ushort)s.Length); r.Write(s); break;
                }
            }
        }
        r.Done(done, 0x11, 0xC1, filas.Count);
    }

    /// <summary>Sin filas SQLite no tiene tipo de valor: solo el declarado, o nvarchar.</summary>
    static string Declarado(SqliteDataReader rd, int i) { try { return rd.GetDataTypeName(i); } catch (InvalidOperationException) { return "text"; } }
}

/// <summary>Tokens TDS en little-endian.</summary>
sealed class Salida : BinaryWriter
{
    public Salida() : base(new MemoryStream()) { }
    public byte[] ToArray() { Flush(); return ((MemoryStream)BaseStream).ToArray(); }
    public void BV(string s) { Write((byte)s.Length); Write(Encoding.Unicode.GetBytes(s)); }
    public void Token(byte t, Action<Salida> cuerpo) { var b = new Salida(); cuerpo(b); var d = b.ToArray(); Write(t); Write((ushort)d.Length); Write(d); }
    public void Done(byte t, ushort estado, ushort cmd, long filas) { Write(t); Write(estado); Write(cmd); Write(Math.Max(filas, 0)); }
    /// <summary>
    /// Every error goes out as number 50000, state 1, class 16 with SQLite's message. SQL Server
    /// sends each error's own number and severity.
    /// </summary>
    public void Error(string msg) => Token(0xAA, b =>
    {
        b.Write(50000); b.Write((byte)1); b.Write((byte)16);
        b.Write((ushort)msg.Length); b.Write(Encoding.Unicode.GetBytes(msg)); b.BV("stub"); b.BV(""); b.Write(1);
    });
}
