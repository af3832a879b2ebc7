// Stand-in for the BedMaster SQL Server: SQL Server can't be had on these machines. It listens
// on 127.0.0.1 and speaks enough of the TDS protocol (pre-login without encryption, login, SQL
// batches and sp_executesql with int and text parameters) for System.Data.SqlClient, and hands
// every statement to SQLite (Microsoft.Data.Sqlite), rewriting T-SQL's "select top N".
//
//   dotnet run --project stubs/SqlServer -- PORT DATABASE.db [SCRIPT.sql ...]
//
// The scripts (the schema src/BedMaster.sql, rows to insert) run once at start.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    static class Program
    {
        const byte PreLogin = 0x12, Login7 = 0x10, SqlBatch = 0x01, Rpc = 0x03, Attention = 0x06, Reply = 0x04;
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static string connectionString;

        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: SqlServer PORT DATABASE.db [SCRIPT.sql ...]");
                return 2;
            }
            connectionString = "Data Source=" + args[1];
            using (SqliteConnection db = new SqliteConnection(connectionString))
            {
                db.Open();
                for (int i = 2; i < args.Length; i++)
                {
                    SqliteCommand cmd = db.CreateCommand();
                    cmd.CommandText = File.ReadAllText(args[i]);
                    cmd.ExecuteNonQuery();
                }
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on {0}", listener.LocalEndpoint);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static void Serve(TcpClient client)
        {
            using (client)
            using (SqliteConnection db = new SqliteConnection(connectionString))
            {
                db.Open();
                NetworkStream stream = client.GetStream();
                byte type;
                byte[] message;
                try
                {
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        switch (type)
                        {
                            case PreLogin:
                                Send(stream, PreLoginReply());
                                break;
                            case Login7:
                                // Any Login7 is accepted without checking the user, password or
                                // database, unlike SQL Server, which authenticates the login and
                                // can refuse it. The reply always reports a switch to the
                                // BedMaster database.
                                Send(stream, LoginReply());
                                break;
                            case SqlBatch:
                                int start = SkipHeaders(message);
                                // The batch text goes to SQLite unchanged apart from a leading
                                // select top N, so T-SQL that SQLite does not understand fails
                                // here, though SQL Server would run it.
                                Send(stream, Execute(db, Encoding.Unicode.GetString(message, start, message.Length - start), null, false));
                                break;
                            case Rpc:
                                Dictionary<string, object> parameters;
                                string sql = ReadRpc(message, out parameters);
                                Send(stream, Execute(db, sql, parameters, true));
                                break;
                            case Attention:
                                // An attention is only acknowledged. Requests on a connection are
                                // read and answered one at a time, so by the time an attention is
                                // read no statement is still running. SQL Server, by contrast,
                                // stops the request in progress.
                                Send(stream, Done(0xFD, 0x20, 0));
                                break;
                        }
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        // ---- packets ----

        static byte[] ReadMessage(Stream s, out byte type)
        {
            MemoryStream body = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            while (true)
            {
                if (!ReadFully(s, header, 8))
                    return null;
                type = header[0];
                byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(s, data, data.Length))
                    return null;
                body.Write(data, 0, data.Length);
                if ((header[1] & 0x01) != 0)
                    return body.ToArray();
            }
        }

        static bool ReadFully(Stream s, byte[] buf, int count)
        {
            int done = 0;
            while (done < count)
            {
                int n = s.Read(buf, done, count - done);
                if (n <= 0)
                    return false;
                done += n;
            }
            return true;
        }

        static void Send(Stream s, byte[] data)
        {
            const int max = 4096 - 8;
            byte id = 1;
            int offset = 0;
            do
            {
                int n = Math.Min(max, data.Length - offset);
                bool last = offset + n == data.Length;
                byte[] packet = new byte[n + 8];
                packet[0] = Reply;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((n + 8) >> 8);
                packet[3] = (byte)(n + 8);
                packet[6] = id++;
                Array.Copy(data, offset, packet, 8, n);
                s.Write(packet, 0, packet.Length);
                offset += n;
            }
            while (offset < data.Length);
            s.Flush();
        }

        // ---- pre-login and login ----

        static byte[] PreLoginReply()
        {
            // options: version, encryption (not supported), instance, thread id, MARS (off)
            byte[][] values = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            MemoryStream ms = new MemoryStream();
            int offset = values.Length * 5 + 1;
            for (int i = 0; i < values.Length; i++)
            {
                ms.WriteByte((byte)i);
                ms.WriteByte((byte)(offset >> 8));
                ms.WriteByte((byte)offset);
                ms.WriteByte((byte)(values[i].Length >> 8));
                ms.WriteByte((byte)values[i].Length);
                offset += values[i].Length;
            }
            ms.WriteByte(0xFF);
            foreach (byte[] v in values)
                ms.Write(v, 0, v.Length);
            return ms.ToArray();
        }

        static byte[] LoginReply()
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            Token(w, 0xE3, t => { t.Write((byte)1); BVarChar(t, "BedMaster"); BVarChar(t, "master"); });
            Token(w, 0xE3, t => { t.Write((byte)7); t.Write((byte)Collation.Length); t.Write(Collation); t.Write((byte)0); });
            Token(w, 0xAD, t =>
            {
                t.Write((byte)1);
                t.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                BVarChar(t, "Microsoft SQL Server");
                t.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            });
            w.Write(Done(0xFD, 0, 0));
            return ms.ToArray();
        }

        static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter t = new BinaryWriter(ms);
            body(t);
            t.Flush();
            w.Write(token);
            w.Write((ushort)ms.Length);
            w.Write(ms.ToArray());
        }

        static void BVarChar(BinaryWriter w, string s)
        {
            w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }

        static byte[] Done(byte token, ushort status, long rows)
        {
            byte[] b = new byte[13];
            b[0] = token;
            BitConverter.GetBytes(status).CopyTo(b, 1);
            BitConverter.GetBytes((ushort)0xC1).CopyTo(b, 3);
            BitConverter.GetBytes(rows).CopyTo(b, 5);
            return b;
        }

        // ---- requests ----

        static int SkipHeaders(byte[] message)
        {
            return BitConverter.ToInt32(message, 0);
        }

        // sp_executesql: the statement, the parameter declarations, then the parameters by name.
        static string ReadRpc(byte[] m, out Dictionary<string, object> parameters)
        {
            int p = SkipHeaders(m);
            int nameLength = BitConverter.ToUInt16(m, p);
            p += nameLength == 0xFFFF ? 4 : 2 + nameLength * 2;
            p += 2;
            parameters = new Dictionary<string, object>();
            List<object> values = new List<object>();
            List<string> names = new List<string>();
            while (p < m.Length)
            {
                int len = m[p++];
                names.Add(Encoding.Unicode.GetString(m, p, len * 2));
                p += len * 2 + 1;
                values.Add(ReadValue(m, ref p));
            }
            for (int i = 2; i < values.Count; i++)
                parameters[names[i]] = values[i];
            return (string)values[0];
        }

        static object ReadValue(byte[] m, ref int p)
        {
            byte type = m[p++];
            switch (type)
            {
                case 0x26: // INTN
                case 0x68: // BITN
                case 0x6D: // FLTN
                    {
                        p++;
                        int len = m[p++];
                        byte[] v = new byte[len];
                        Array.Copy(m, p, v, 0, len);
                        p += len;
                        if (len == 0) return DBNull.Value;
                        if (type == 0x6D) return len == 4 ? BitConverter.ToSingle(v, 0) : BitConverter.ToDouble(v, 0);
                        return len == 1 ? v[0] : len == 2 ? BitConverter.ToInt16(v, 0) : len == 4 ? BitConverter.ToInt32(v, 0) : (object)BitConverter.ToInt64(v, 0);
                    }
                case 0xE7: // NVARCHAR
                case 0xA7: // VARCHAR
                case 0xEF: // NCHAR
                case 0xAF: // CHAR
                    {
                        int max = BitConverter.ToUInt16(m, p);
                        p += 2 + 5;
                        byte[] v;
                        if (max == 0xFFFF)
                        {
                            long total = BitConverter.ToInt64(m, p);
                            p += 8;
                            MemoryStream ms = new MemoryStream();
                            int chunk;
                            while ((chunk = BitConverter.ToInt32(m, p)) != 0)
                            {
                                ms.Write(m, p + 4, chunk);
                                p += 4 + chunk;
                            }
                            p += 4;
                            if (total == -1) return DBNull.Value;
                            v = ms.ToArray();
                        }
                        else
                        {
                            int len = BitConverter.ToUInt16(m, p);
                            p += 2;
                            if (len == 0xFFFF) return DBNull.Value;
                            v = new byte[len];
                            Array.Copy(m, p, v, 0, len);
                            p += len;
                        }
                        return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(v) : Encoding.Latin1.GetString(v);
                    }
                default:
                    // Only int, bit, float and the four character types are read here; any other
                    // parameter type throws, where SQL Server accepts every type.
                    throw new NotSupportedException(string.Format("parameter type 0x{0:X2}", type));
            }
        }

        static readonly Regex Top = new Regex(@"^\s*select\s+top\s+\(?(\d+)\)?\s+(.*?)\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        static byte[] Execute(SqliteConnection db, string sql, Dictionary<string, object> parameters, bool isRpc)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            try
            {
                SqliteCommand cmd = db.CreateCommand();
                // Only a select top N at the very start of the statement is rewritten to limit N.
                // Any other T-SQL syntax reaches SQLite as it stands.
                cmd.CommandText = Top.Replace(sql, "select $2 limit $1");
                if (parameters != null)
                    foreach (KeyValuePair<string, object> kv in parameters)
                        cmd.Parameters.AddWithValue(kv.Key, kv.Value);
                long count = 0;
                using (SqliteDataReader r = cmd.ExecuteReader())
                {
                    if (r.FieldCount > 0)
                        count = WriteRows(w, r);
                    else
                        count = Math.Max(r.RecordsAffected, 0);
                }
                if (isRpc)
                {
                    w.Write(Done(0xFF, 0x11, count));
                    w.Write((byte)0x79);
                    w.Write(0);
                    w.Write(Done(0xFE, 0, 0));
                }
                else
                    w.Write(Done(0xFD, 0x10, count));
            }
            catch (Exception e)
            {
                // Every failure is reported as error 50000, state 1 and severity 16, carrying
                // SQLite's message. SQL Server instead sends the number, state and severity of the
                // specific error.
                Token(w, 0xAA, t =>
                {
                    t.Write(50000);
                    t.Write((byte)1);
                    t.Write((byte)16);
                    t.Write((ushort)e.Message.Length);
                    t.Write(Encoding.Unicode.GetBytes(e.Message));
                    BVarChar(t, "SqlServerStandIn");
                    BVarChar(t, "");
                    t.Write(1);
                });
                w.Write(Done(isRpc ? (byte)0xFE : (byte)0xFD, 0x02, 0));
            }
            w.Flush();
            return ms.ToArray();
        }

        enum Kind { Int, BigInt, Float, Text, Binary }

        static long WriteRows(BinaryWriter w, SqliteDataReader r)
        {
            List<object[]> rows = new List<object[]>();
            while (r.Read())
            {
                object[] row = new object[r.FieldCount];
                r.GetValues(row);
                rows.Add(row);
            }

            Kind[] kinds = new Kind[r.FieldCount];
            w.Write((byte)0x81);
            w.Write((ushort)r.FieldCount);
            for (int i = 0; i < r.FieldCount; i++)
            {
                kinds[i] = KindOf(r.GetDataTypeName(i), rows, i);
                w.Write(0);
                w.Write((ushort)0x0001);
                // Result columns are described only as int, bigint, float, nvarchar(8000) or
                // varbinary(8000), picked by KindOf from SQLite's declared types or values. These
                // are not the column types SQL Server would report for the same table.
                switch (kinds[i])
                {
                    case Kind.Int: w.Write((byte)0x26); w.Write((byte)4); break;
                    case Kind.BigInt: w.Write((byte)0x26); w.Write((byte)8); break;
                    case Kind.Float: w.Write((byte)0x6D); w.Write((byte)8); break;
                    case Kind.Text: w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(Collation); break;
                    case Kind.Binary: w.Write((byte)0xA5); w.Write((ushort)8000); break;
                }
                BVarChar(w, r.GetName(i));
            }

            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    object v = row[i];
                    bool isNull = v == null || v is DBNull;
                    switch (kinds[i])
                    {
                        case Kind.Int:
                            if (isNull) w.Write((byte)0); else { w.Write((byte)4); w.Write(Convert.ToInt32(v)); }
                            break;
                        case Kind.BigInt:
                            if (isNull) w.Write((byte)0); else { w.Write((byte)8); w.Write(Convert.ToInt64(v)); }
                            break;
                        case Kind.Float:
                            if (isNull) w.Write((byte)0); else { w.Write((byte)8); w.Write(Convert.ToDouble(v)); }
                            break;
                        default:
                            if (isNull) { w.Write((ushort)0xFFFF); break; }
                            byte[] b = v as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(v));
                            w.Write((ushort)b.Length);
                            w.Write(b);
                            break;
                    }
                }
            }
            return rows.Count;
        }

        // From the column's declared type, else from its values.
        static Kind KindOf(string declared, List<object[]> rows, int column)
        {
            string d = (declared ?? "").ToUpperInvariant();
            if (d.Contains("BIG")) return Kind.BigInt;
            if (d.Contains("INT")) return Kind.Int;
            if (d.Contains("CHAR") || d.Contains("TEXT") || d.Contains("CLOB")) return Kind.Text;
            if (d.Contains("REAL") || d.Contains("FLOA") || d.Contains("DOUB")) return Kind.Float;
            if (d.Contains("BLOB")) return Kind.Binary;
            foreach (object[] row in rows)
            {
                object v = row[column];
                if (v is long) return Kind.BigInt;
                if (v is double) return Kind.Float;
                if (v is byte[]) return Kind.Binary;
                if (v is string) return Kind.Text;
            }
            return Kind.Text;
        }
    }
}
