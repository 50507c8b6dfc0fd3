// Stand-in for SQL Server's network side: a TDS 7.4 listener on 127.0.0.1 (no encryption, SQL authentication) that
// takes what System.Data.SqlClient sends (pre-login, login, SQL batches, RPCs, transaction requests, attention) and
// answers with the tokens the client reads, over the in-memory Engine; written from the public TDS protocol
// description, not Microsoft's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServer
{
    public class TdsListener
    {
        private static readonly byte[] collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
        private readonly TcpListener listener;
        public readonly Engine Engine;
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>Listens on 127.0.0.1:port (0: any free port) for the administrator login given.</summary>
        public TdsListener(int port, string login, string password)
        {
            Engine = new Engine(login, password);
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                Session session = null;
                int packetSize = 4096;
                try
                {
                    while (true)
                    {
                        byte type, status;
                        var message = Read(stream, out type, out status);
                        if (message == null)
                            return;
                        var answer = new Writer();
                        // On a reset-connection status this only calls Engine.End and puts back
                        // the login database, whereas SQL Server's reset also clears other session
                        // state such as temporary tables and SET options.
                        if (session != null && (status & 0x18) != 0) // reset connection
                        {
                            Engine.End(session, false);
                            session.Database = session.LoginDatabase;
                        }
                        try
                        {
                            switch (type)
                            {
                                // The client's pre-login options are never read and the same fixed
                                // answer goes back each time, whereas SQL Server answers according
                                // to what the client offered.
                                case 0x12: PreLogin(answer); break;
                                case 0x10: session = Login(message, answer, ref packetSize); break;
                                case 0x01: Results(answer, Engine.Execute(session, Encoding.Unicode.GetString(message, Headers(message), message.Length - Headers(message))), 0xFD); break;
                                case 0x03: Rpc(session, message, answer); break;
                                case 0x0E: Transaction(session, message, answer); break;
                                case 0x06: Done(answer, 0xFD, 0x20, 0); break;
                                // Bulk load (type 0x07) and any other type not listed fail here
                                // with error 4002, though SQL Server accepts bulk load.
                                default: throw new SqlError(4002, "The incoming tabular data stream (TDS) protocol stream is incorrect.");
                            }
                        }
                        catch (SqlError error)
                        {
                            Error(answer, error);
                            Done(answer, type == 0x03 ? (byte)0xFE : (byte)0xFD, 0x02, 0);
                        }
                        Send(stream, answer.ToArray(), packetSize);
                        if (session == null && type == 0x10)
                            return; // a failed login ends the connection
                    }
                }
                catch (IOException)
                {
                }
                finally
                {
                    if (session != null)
                        Engine.End(session, false);
                }
            }
        }

        // A whole message: the packets up to the one marked end of message.
        private static byte[] Read(Stream stream, out byte type, out byte status)
        {
            var message = new MemoryStream();
            type = status = 0;
            while (true)
            {
                var header = ReadExactly(stream, 8);
                if (header == null)
                    return null;
                if (message.Length == 0)
                {
                    type = header[0];
                    status = header[1];
                }
                var body = ReadExactly(stream, (header[2] << 8 | header[3]) - 8);
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                    return message.ToArray();
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                if ((n = stream.Read(buffer, read, count - read)) == 0)
                    return null;
            }
            return buffer;
        }

        private static void Send(Stream stream, byte[] data, int packetSize)
        {
            int offset = 0, id = 1;
            do
            {
                int length = Math.Min(packetSize - 8, data.Length - offset);
                bool last = offset + length == data.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0x33, (byte)id++, 0 }, 0, 8);
                stream.Write(data, offset, length);
                offset += length;
            } while (offset < data.Length);
        }

        // The ALL_HEADERS block's length, which the requests of TDS 7.2 and later start with.
        private static int Headers(byte[] message) => BitConverter.ToInt32(message, 0);

        private static void PreLogin(Writer answer)
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS; then the terminator and the data.
            var options = new[] { Tuple.Create(0, new byte[] { 13, 0, 0x07, 0xD0, 0, 0 }), Tuple.Create(1, new byte[] { 2 }), Tuple.Create(2, new byte[] { 0 }),
                Tuple.Create(3, new byte[0]), Tuple.Create(4, new byte[] { 0 }) };
            int offset = options.Length * 5 + 1;
            foreach (var option in options)
            {
                answer.Byte((byte)option.Item1).BigEndian(offset).BigEndian(option.Item2.Length);
                offset += option.Item2.Length;
            }
            answer.Byte(0xFF);
            foreach (var option in options)
                answer.Bytes(option.Item2);
        }

        private Session Login(byte[] m, Writer answer, ref int packetSize)
        {
            Func<int, string> text = at => Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, at), BitConverter.ToUInt16(m, at + 2) * 2);
            // The password's bytes come with their halves swapped and XORed with 0xA5 (TDS LOGIN7).
            var password = Enumerable.Range(0, BitConverter.ToUInt16(m, 46) * 2).Select(i => m[BitConverter.ToUInt16(m, 44) + i] ^ 0xA5).Select(b => (byte)((b & 0x0F) << 4 | b >> 4)).ToArray();
            // Integrated (SSPI) logins are always refused with error 18452, whereas SQL Server
            // accepts them where Windows authentication is available.
            if ((m[25] & 0x80) != 0)
                throw new SqlError(18452, "Login failed. The login is from an untrusted domain and cannot be used with Integrated authentication.", 14);
            var session = Engine.Login(text(40), Encoding.Unicode.GetString(password), text(68));
            int size = packetSize = Math.Max(512, Math.Min(32767, BitConverter.ToInt32(m, 8)));
            EnvChange(answer, 1, w => w.Text(session.Database).Text("master"));
            EnvChange(answer, 7, w => w.Byte(5).Bytes(collation).Byte(0));
            EnvChange(answer, 4, w => w.Text(size.ToString()).Text("4096"));
            var ack = new Writer().Byte(1).Bytes(new byte[] { 0x74, 0, 0, 4 }).Text("Microsoft SQL Server").Bytes(new byte[] { 13, 0, 0x07, 0xD0 });
            answer.Byte(0xAD).Short(ack.Length).Bytes(ack.ToArray());
            Done(answer, 0xFD, 0, 0);
            return session;
        }

        private static void EnvChange(Writer answer, byte type, Action<Writer> values)
        {
            var change = new Writer().Byte(type);
            values(change);
            answer.Byte(0xE3).Short(change.Length).Bytes(change.ToArray());
        }

        private void Transaction(Session session, byte[] m, Writer answer)
        {
            int request = BitConverter.ToUInt16(m, Headers(m));
            if (request == 5) // begin
            {
                long id = Engine.Begin(session);
                EnvChange(answer, 8, w => w.Byte(8).Bytes(BitConverter.GetBytes(id)).Byte(0));
            }
            else if (request == 7 || request == 8) // commit, rollback
            {
                Engine.End(session, request == 7);
                EnvChange(answer, (byte)(request == 7 ? 9 : 10), w => w.Byte(0).Byte(8).Bytes(new byte[8]));
            }
            else
                throw new SqlError(8522, $"The transaction manager request {request} is not supported.");
            Done(answer, 0xFD, 0, 0);
        }

        private void Rpc(Session session, byte[] m, Writer answer)
        {
            var reader = new BinaryReader(new MemoryStream(m, Headers(m), m.Length - Headers(m)), Encoding.Unicode);
            int length = reader.ReadUInt16();
            // A procedure given by ID is sp_executesql only for ID 10 and sp_unknown otherwise,
            // whereas SQL Server also runs the other well-known IDs such as sp_prepare and
            // sp_execute.
            string procedure = length == 0xFFFF ? (reader.ReadUInt16() == 10 ? "sp_executesql" : "sp_unknown") : new string(reader.ReadChars(length));
            reader.ReadUInt16(); // option flags
            var arguments = new List<Tuple<string, object>>();
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                string name = new string(reader.ReadChars(reader.ReadByte()));
                reader.ReadByte(); // status flags
                arguments.Add(Tuple.Create(name, Value(reader)));
            }
            Results(answer, Engine.Call(session, procedure, arguments), 0xFF);
            answer.Byte(0x79).Int(0); // return status
            Done(answer, 0xFE, 0, 0);
        }

        // A parameter's TYPE_INFO and value, for the types that SqlClient sends.
        private static object Value(BinaryReader r)
        {
            byte type = r.ReadByte();
            switch (type)
            {
                case 0x26: case 0x68: case 0x24: case 0x6F: // INTN, BITN, GUIDN, DATETIMN
                    r.ReadByte();
                    var bytes = r.ReadBytes(r.ReadByte());
                    if (bytes.Length == 0)
                        return null;
                    switch (type)
                    {
                        case 0x26: return bytes.Length == 1 ? bytes[0] : bytes.Length == 2 ? BitConverter.ToInt16(bytes, 0) : bytes.Length == 4 ? BitConverter.ToInt32(bytes, 0) : (object)BitConverter.ToInt64(bytes, 0);
                        case 0x68: return bytes[0] != 0;
                        case 0x24: return new Guid(bytes);
                        default: return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(bytes, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(bytes, 4) * 10 / 3.0));
                    }
                case 0xE7: // NVARCHAR
                    int max = r.ReadUInt16();
                    r.ReadBytes(5); // collation
                    if (max != 0xFFFF)
                    {
                        int size = r.ReadUInt16();
                        return size == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(size));
                    }
                    if (r.ReadUInt64() == ulong.MaxValue)
                        return null;
                    var data = new MemoryStream();
                    for (uint chunk; (chunk = r.ReadUInt32()) != 0;)
                        data.Write(r.ReadBytes((int)chunk), 0, (int)chunk);
                    return Encoding.Unicode.GetString(data.ToArray());
                default:
                    // Parameters of any other type, such as decimal, varbinary or datetime2, fail
                    // here, though SQL Server accepts them.
                    throw new SqlError(8016, $"The incoming tabular data stream (TDS) remote procedure call (RPC) protocol stream is incorrect. Parameter type 0x{type:X2} is not supported.");
            }
        }

        // Each result: a row set (COLMETADATA, ROWs) or a count, closed by a DONE token of the kind given.
        private static void Results(Writer answer, List<Result> results, byte done)
        {
            foreach (var result in results)
            {
                if (result.Columns != null)
                {
                    answer.Byte(0x81).Short(result.Columns.Count);
                    foreach (var column in result.Columns)
                    {
                        answer.Int(0).Short(0x01); // user type, nullable
                        switch (column.Type)
                        {
                            case "int": answer.Byte(0x26).Byte(4); break;
                            case "bigint": answer.Byte(0x26).Byte(8); break;
                            case "smallint": answer.Byte(0x26).Byte(2); break;
                            case "bit": answer.Byte(0x68).Byte(1); break;
                            case "uniqueidentifier": answer.Byte(0x24).Byte(16); break;
                            case "datetime": answer.Byte(0x6F).Byte(8); break;
                            // Any column type not listed above is described as nvarchar(max),
                            // whereas SQL Server sends each column's own type.
                            default: answer.Byte(0xE7).Short(0xFFFF).Bytes(collation); break;
                        }
                        answer.Text(column.Name);
                    }
                    foreach (var row in result.Rows)
                    {
                        answer.Byte(0xD1);
                        for (int i = 0; i < row.Length; i++)
                            Cell(answer, result.Columns[i].Type, row[i]);
                    }
                }
                Done(answer, done, (ushort)(0x01 | (result.Count.HasValue || result.Columns != null ? 0x10 : 0)), result.Count ?? result.Rows.Count);
            }
            if (done == 0xFD)
                Done(answer, done, 0, 0);
        }

        private static void Cell(Writer answer, string type, object value)
        {
            if (type != "nvarchar")
            {
                if (value == null)
                {
                    answer.Byte(0);
                    return;
                }
                byte[] bytes;
                if (value is DateTime date)
                {
                    var time = date - new DateTime(1900, 1, 1);
                    bytes = BitConverter.GetBytes(time.Days).Concat(BitConverter.GetBytes((uint)Math.Round((time - TimeSpan.FromDays(time.Days)).TotalMilliseconds * 0.3))).ToArray();
                }
                else
                    bytes = value is Guid guid ? guid.ToByteArray() : value is bool flag ? new[] { (byte)(flag ? 1 : 0) } : value is short s ? BitConverter.GetBytes(s)
                        : value is int i ? BitConverter.GetBytes(i) : BitConverter.GetBytes((long)value);
                answer.Byte((byte)bytes.Length).Bytes(bytes);
                return;
            }
            if (value == null)
            {
                answer.Bytes(BitConverter.GetBytes(ulong.MaxValue));
                return;
            }
            var text = Encoding.Unicode.GetBytes((string)value);
            answer.Bytes(BitConverter.GetBytes((ulong)text.Length));
            if (text.Length > 0)
                answer.Int(text.Length).Bytes(text);
            answer.Int(0);
        }

        private static void Done(Writer answer, byte token, ushort status, long count) =>
            answer.Byte(token).Short(status).Short(0xC1).Bytes(BitConverter.GetBytes(count));

        private void Error(Writer answer, SqlError error)
        {
            var token = new Writer().Int(error.Number).Byte(1).Byte(error.Class).Short(error.Message.Length).Bytes(Encoding.Unicode.GetBytes(error.Message))
                .Text(Engine.ServerName).Text("").Int(1);
            answer.Byte(0xAA).Short(token.Length).Bytes(token.ToArray());
        }

        private sealed class Writer
        {
            private readonly MemoryStream stream = new MemoryStream();
            public int Length => (int)stream.Length;
            public byte[] ToArray() => stream.ToArray();
            public Writer Bytes(byte[] bytes) { stream.Write(bytes, 0, bytes.Length); return this; }
            public Writer Byte(byte value) { stream.WriteByte(value); return this; }
            public Writer Short(int value) => Bytes(BitConverter.GetBytes((ushort)value));
            public Writer Int(int value) => Bytes(BitConverter.GetBytes(value));
            public Writer BigEndian(int value) => Byte((byte)(value >> 8)).Byte((byte)value);
            public Writer Text(string value) => Byte((byte)value.Length).Bytes(Encoding.Unicode.GetBytes(value)); // B_VARCHAR
        }
    }
}
