// Stand-in for SQL Server, used to run the SQL Server provider (wwDataSql) here, where no SQL
// Server can be had. It speaks the part of TDS 7.4 that System.Data.SqlClient uses for the
// provider's calls on 127.0.0.1 and runs every statement on SQLite, one SqliteConnection to the
// given database file a client connection. A call of a named stored procedure runs the SQLite
// statements in <name>.sql beside this program.
//   dotnet run --project stubs/SqlServer -- <port> <sqlite database file>
using System.Data;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

// Any login is accepted: the LOGIN7 record is never read, so the user name, password and database
// in it have no effect, unlike SQL Server, which checks the credentials.
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + args[0]);
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => new Session(client.GetStream(), args[1]).Run()) { IsBackground = true }.Start();
}

class Session(Stream net, string dbFile)
{
    static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
    static readonly Regex SetOption = new(@"SET\s+(FMTONLY|NO_BROWSETABLE)\s+(ON|OFF)\s*;?", RegexOptions.IgnoreCase);
    SqliteConnection db;
    bool fmtOnly, browse;
    long transactionId;
    BinaryWriter w;

    public void Run()
    {
        try
        {
            while (true)
            {
                var (type, request) = Receive();
                var output = new MemoryStream();
                w = new BinaryWriter(output);
                var r = new BinaryReader(new MemoryStream(request));
                bool rpc = type == 0x03;
                try
                {
                    if (type is 0x01 or 0x03 or 0x0E)
                        r.ReadBytes(r.ReadInt32() - 4); // ALL_HEADERS
                    switch (type)
                    {
                        case 0x12: PreLogin(); break;
                        case 0x10: Login(); break;
                        case 0x01: Execute(Encoding.Unicode.GetString(r.ReadBytes(request.Length)), [], 0xFD); break;
                        case 0x03: Rpc(r); break;
                        case 0x0E: TransactionRequest(r.ReadUInt16()); break;
                        default: throw new NotSupportedException("TDS message type " + type);
                    }
                }
                catch (Exception e)
                {
                    output.SetLength(0);
                    Token(0xAA, t =>
                    {
                        // Every failure is sent as error 50000, state 1, severity 16, carrying the
                        // SQLite exception's message, whereas SQL Server sends the number of the
                        // actual error.
                        t.Write(50000); t.Write((byte)1); t.Write((byte)16);
                        UsVarChar(t, e.Message); BVarChar(t, "stand-in"); BVarChar(t, ""); t.Write(1);
                    });
                    Done(rpc ? (byte)0xFE : (byte)0xFD, 0x02, 0);
                }
                finally
                {
                    if (rpc)
                        fmtOnly = browse = false;
                }
                Send(output.ToArray());
            }
        }
        catch (EndOfStreamException) { }
        catch (IOException) { }
        finally
        {
            db?.Dispose();
            net.Dispose();
        }
    }

    (byte, byte[]) Receive()
    {
        var message = new MemoryStream();
        byte[] header = new byte[8];
        byte type;
        do
        {
            net.ReadExactly(header);
            type = header[0];
            byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
            net.ReadExactly(body);
            message.Write(body);
        } while ((header[1] & 0x01) == 0);
        return (type, message.ToArray());
    }

    void Send(byte[] data)
    {
        const int payload = 4096 - 8;
        byte id = 1;
        for (int offset = 0; offset == 0 || offset < data.Length; offset += payload, id++)
        {
            int length = Math.Min(payload, data.Length - offset);
            bool last = offset + length >= data.Length;
            net.Write([0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, id, 0]);
            net.Write(data, offset, length);
        }
        net.Flush();
    }

    void PreLogin()
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT, MARS; then their data
        w.Write(new byte[] { 0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF });
        w.Write(new byte[] { 16, 0, 0, 0, 0, 0, 0x02, 0x00, 0x00 });
    }

    void Login()
    {
        db = new SqliteConnection("Data Source=" + dbFile);
        db.Open();
        Token(0xAD, t =>
        {
            t.Write((byte)1); t.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            BVarChar(t, "SQL Server stand-in"); t.Write(new byte[] { 16, 0, 0, 0 });
        });
        EnvChange(7, Collation, []);
        Done(0xFD, 0, 0);
    }

    void TransactionRequest(ushort request)
    {
        byte[] id = BitConverter.GetBytes(transactionId);
        switch (request)
        {
            case 5:
                Run("BEGIN");
                id = BitConverter.GetBytes(++transactionId);
                EnvChange(8, id, []);
                break;
            case 7: Run("COMMIT"); EnvChange(9, [], id); break;
            case 8: Run("ROLLBACK"); EnvChange(10, [], id); break;
            default: throw new NotSupportedException("transaction request " + request);
        }
        Done(0xFD, 0, 0);
    }

    void Run(string sql)
    {
        using var command = new SqliteCommand(sql, db);
        command.ExecuteNonQuery();
    }

    record Parameter(string Name, byte Status, byte Type, int Length, object Value);

    void Rpc(BinaryReader r)
    {
        ushort nameLength = r.ReadUInt16();
        // Only procedure id 10 (sp_executesql) is taken; SQL Server also accepts its other
        // numbered system procedures, which end in an error here.
        string name = nameLength == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : throw new NotSupportedException("procedure id"))
                                           : Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
        r.ReadUInt16(); // option flags
        var parameters = new List<Parameter>();
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            string parameterName = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
            byte status = r.ReadByte();
            parameters.Add(ReadValue(r, parameterName, status));
        }

        object last;
        if (name == "sp_executesql")
            last = Execute((string)parameters[0].Value, parameters.Skip(2), 0xFF);
        else
            last = Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, name + ".sql")),
                           parameters.Where(p => (p.Status & 0x01) == 0), 0xFF);

        // The return status is always 0, where SQL Server sends the value the procedure returned.
        w.Write((byte)0x79); w.Write(0); // RETURNSTATUS
        foreach (var (p, ordinal) in parameters.Select((p, i) => (p, i)).Where(x => (x.p.Status & 0x01) != 0))
        {
            w.Write((byte)0xAC); w.Write((ushort)ordinal); BVarChar(w, p.Name); w.Write((byte)0x01);
            w.Write(0); w.Write((ushort)0);
            TypeInfo(p.Type, p.Length);
            // Every output parameter gets the same value, the first column of the first row of the
            // last result set, unlike SQL Server, which sends what the procedure assigned to that
            // parameter.
            WriteValue(p.Type, p.Length, last);
        }
        Done(0xFE, 0, 0);
    }

    static Parameter ReadValue(BinaryReader r, string name, byte status)
    {
        byte type = r.ReadByte();
        if (type is 0x26 or 0x6D) // INTN, FLTN
        {
            int length = r.ReadByte(), size = r.ReadByte();
            object value = size == 0 ? DBNull.Value : type == 0x6D ? r.ReadDouble() : size == 4 ? r.ReadInt32() : r.ReadInt64();
            return new Parameter(name, status, type, length, value);
        }
        if (type is 0xE7 or 0xAF) // NVARCHAR, BIGCHAR
        {
            int length = r.ReadUInt16();
            r.ReadBytes(5); // collation
            int size = r.ReadUInt16();
            object value = size == 0xFFFF ? DBNull.Value
                         : (type == 0xE7 ? Encoding.Unicode : Encoding.Latin1).GetString(r.ReadBytes(size));
            return new Parameter(name, status, type, length, value);
        }
        // Only INTN, FLTN, NVARCHAR and BIGCHAR parameters are read; any other type, such as a
        // date or a decimal, fails here though SQL Server accepts it.
        throw new NotSupportedException("parameter type " + type);
    }

    /// Runs the statements, answers each result set and the records affected; returns the
    /// first value of the last result set.
    object Execute(string sql, IEnumerable<Parameter> parameters, byte doneToken)
    {
        bool schemaOnly = fmtOnly, browseMode = browse;
        foreach (Match m in SetOption.Matches(sql))
        {
            bool on = m.Groups[2].Value.Equals("ON", StringComparison.OrdinalIgnoreCase);
            if (m.Groups[1].Value.Equals("FMTONLY", StringComparison.OrdinalIgnoreCase))
                schemaOnly |= fmtOnly = on;
            else
                browseMode |= browse = on;
        }
        sql = SetOption.Replace(sql, "");
        object last = null;
        int affected = 0;
        if (sql.Trim().Length > 0)
        {
            using var command = new SqliteCommand(sql, db);
            foreach (var p in parameters)
                command.Parameters.AddWithValue(p.Name, p.Value);
            if (schemaOnly)
                Run("SAVEPOINT fmtonly");
            try
            {
                using var reader = command.ExecuteReader();
                do
                {
                    if (reader.FieldCount > 0)
                        last = ResultSet(reader, schemaOnly, browseMode, doneToken);
                } while (reader.NextResult());
                affected = Math.Max(0, reader.RecordsAffected);
            }
            finally
            {
                if (schemaOnly)
                    Run("ROLLBACK TO fmtonly; RELEASE fmtonly");
            }
        }
        Done(doneToken, 0x10, affected);
        return last;
    }

    object ResultSet(SqliteDataReader reader, bool schemaOnly, bool browseMode, byte doneToken)
    {
        var rows = new List<object[]>();
        while (!schemaOnly && reader.Read())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }
        DataTable schema = reader.GetSchemaTable();
        int count = reader.FieldCount;
        var types = new (byte Type, int Length)[count];
        var tables = new List<string>();
        w.Write((byte)0x81); w.Write((ushort)count);
        for (int i = 0; i < count; i++)
        {
            DataRow column = schema.Rows[i];
            string table = column["BaseTableName"] as string;
            if (!string.IsNullOrEmpty(table) && !tables.Contains(table))
                tables.Add(table);
            bool nullable = !(column["IsKey"] is true) && !(column["AllowDBNull"] is false);
            types[i] = TypeOf(DeclaredType(table, column["BaseColumnName"] as string) ?? column["DataTypeName"] as string ?? "", nullable);
            w.Write(0); w.Write((ushort)(0x08 | (nullable ? 0x01 : 0)));
            TypeInfo(types[i].Type, types[i].Length);
            BVarChar(w, reader.GetName(i));
        }
        if (browseMode)
        {
            Token(0xA4, t => tables.ForEach(name => { t.Write((byte)1); UsVarChar(t, name); }));
            Token(0xA5, t =>
            {
                for (int i = 0; i < count; i++)
                {
                    DataRow column = schema.Rows[i];
                    string table = column["BaseTableName"] as string, baseName = column["BaseColumnName"] as string;
                    bool renamed = !string.IsNullOrEmpty(baseName) && baseName != reader.GetName(i);
                    t.Write((byte)(i + 1)); t.Write((byte)(tables.IndexOf(table) + 1));
                    t.Write((byte)((string.IsNullOrEmpty(table) ? 0x04 : 0) | (column["IsKey"] is true ? 0x08 : 0) | (renamed ? 0x20 : 0)));
                    if (renamed)
                        BVarChar(t, baseName);
                }
            });
        }
        foreach (var row in rows)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < count; i++)
                WriteValue(types[i].Type, types[i].Length, row[i]);
        }
        Done(doneToken, 0x11, rows.Count);
        return rows.Count > 0 ? rows[0][0] : null;
    }

    /// The column's declared type with its size, which the reader's schema leaves out.
    string DeclaredType(string table, string column)
    {
        if (string.IsNullOrEmpty(table))
            return null;
        using var command = new SqliteCommand("select type from pragma_table_info(@table) where name = @column", db);
        command.Parameters.AddWithValue("@table", table);
        command.Parameters.AddWithValue("@column", column);
        return command.ExecuteScalar() as string;
    }

    /// SqlClient reads a column that is not nullable as the fixed-length type.
    static (byte, int) TypeOf(string declared, bool nullable)
    {
        string d = declared.ToUpperInvariant();
        if (d.Contains("INT"))
            return d.Contains("BIG") || d == "INTEGER" ? (nullable ? (byte)0x26 : (byte)0x7F, 8) : (nullable ? (byte)0x26 : (byte)0x38, 4);
        if (d.Contains("REAL") || d.Contains("FLOA") || d.Contains("DOUB"))
            return (nullable ? (byte)0x6D : (byte)0x3E, 8);
        var size = Regex.Match(d, @"\((\d+)");
        // Every column that is neither integer nor floating point goes out as NVARCHAR, so dates,
        // decimals and binary data arrive as text, unlike SQL Server, which sends each in its own
        // type.
        return (0xE7, size.Success ? 2 * int.Parse(size.Groups[1].Value) : 8000);
    }

    void TypeInfo(byte type, int length)
    {
        w.Write(type);
        if (type is 0x26 or 0x6D)
            w.Write((byte)length);
        else if (type == 0xE7)
        {
            w.Write((ushort)length);
            w.Write(Collation);
        }
    }

    void WriteValue(byte type, int length, object value)
    {
        var culture = CultureInfo.InvariantCulture;
        bool isNull = value == null || value is DBNull;
        switch (type)
        {
            case 0x38: w.Write(Convert.ToInt32(value, culture)); break;
            case 0x7F: w.Write(Convert.ToInt64(value, culture)); break;
            case 0x3E: w.Write(Convert.ToDouble(value, culture)); break;
            case 0x26:
                w.Write((byte)(isNull ? 0 : length));
                if (!isNull && length == 4) w.Write(Convert.ToInt32(value, culture));
                else if (!isNull) w.Write(Convert.ToInt64(value, culture));
                break;
            case 0x6D:
                w.Write((byte)(isNull ? 0 : 8));
                if (!isNull) w.Write(Convert.ToDouble(value, culture));
                break;
            default:
                byte[] text = isNull ? null : Encoding.Unicode.GetBytes(Convert.ToString(value, culture));
                w.Write((ushort)(text?.Length ?? 0xFFFF));
                if (text != null) w.Write(text);
                break;
        }
    }

    void Token(byte token, Action<BinaryWriter> body)
    {
        w.Write(token);
        var buffer = new MemoryStream();
        body(new BinaryWriter(buffer));
        w.Write((ushort)buffer.Length);
        w.Write(buffer.ToArray());
    }

    void EnvChange(byte type, byte[] newValue, byte[] oldValue) => Token(0xE3, t =>
    {
        t.Write(type);
        t.Write((byte)newValue.Length); t.Write(newValue);
        t.Write((byte)oldValue.Length); t.Write(oldValue);
    });

    void Done(byte token, ushort status, long count)
    {
        w.Write(token); w.Write(status); w.Write((ushort)0); w.Write(count);
    }

    static void BVarChar(BinaryWriter t, string s) { t.Write((byte)s.Length); t.Write(Encoding.Unicode.GetBytes(s)); }
    static void UsVarChar(BinaryWriter t, string s) { t.Write((ushort)s.Length); t.Write(Encoding.Unicode.GetBytes(s)); }
}
