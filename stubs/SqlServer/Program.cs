// Stand-in for Microsoft SQL Server, which these machines cannot run.
// It speaks enough TDS 7.4 (without encryption) for the real System.Data.SqlClient, and answers the two statements
// that ItemCacheHelper sends (GetItemsSQL and the statement of GetLinkedDocIDsByItem) from the tables of a JSON data file.
// Any other statement gets an ERROR token.
// Start: dotnet run --project stubs/SqlServer -- <port> <data file>   (listens on 127.0.0.1 only)
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStub
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            Tables tables = Tables.Load(args[1]);
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => new TdsSession(client, tables).Run()) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>
    /// One client connection: reads TDS messages and answers them.
    /// </summary>
    class TdsSession
    {
        private const byte PreLogin = 0x12, Login7 = 0x10, SqlBatch = 0x01, Rpc = 0x03, Attention = 0x06;
        private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        private const int MaxPacket = 4096;

        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly Tables tables;

        public TdsSession(TcpClient client, Tables tables)
        {
            this.client = client;
            this.stream = client.GetStream();
            this.tables = tables;
        }

        public void Run()
        {
            try
            {
                byte type;
                byte[] message;
                while ((message = ReadMessage(out type)) != null)
                {
                    TdsWriter w = new TdsWriter();
                    switch (type)
                    {
                        case PreLogin: WritePreLoginResponse(w); break;
                        // Every LOGIN7 is accepted without reading the user, password or database,
                        // whereas SQL Server authenticates the login and fails a bad one.
                        case Login7: WriteLoginResponse(w); break;
                        case SqlBatch: Answer(w, ReadBatch(message), null, false); break;
                        case Rpc: AnswerRpc(w, message); break;
                        case Attention: w.Done(0xFD, DoneAttention, 0, 0); break;
                        default: w.Error("Request type " + type + " is not supported by the SQL Server stand-in"); w.Done(0xFD, DoneError, 0, 0); break;
                    }
                    Send(w.ToArray());
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                client.Close();
            }
        }

        #region Packets

        private byte[] ReadMessage(out byte type)
        {
            type = 0;
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            while (true)
            {
                if (!ReadExactly(header))
                {
                    return null;
                }
                type = header[0];
                byte[] payload = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(payload))
                {
                    return null;
                }
                message.Write(payload, 0, payload.Length);
                if ((header[1] & 0x01) != 0)
                {
                    return message.ToArray();
                }
            }
        }

        private bool ReadExactly(byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n == 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }

        /// <summary>
        /// Replies are split into 4096-byte packets whatever packet size the login asked for,
        /// whereas SQL Server uses the negotiated packet size.
        /// </summary>
        private void Send(byte[] payload)
        {
            int offset = 0;
            byte packetID = 1;
            do
            {
                int size = Math.Min(MaxPacket - 8, payload.Length - offset);
                bool last = offset + size == payload.Length;
                byte[] packet = new byte[size + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((size + 8) >> 8);
                packet[3] = (byte)(size + 8);
                packet[6] = packetID++;
                Buffer.BlockCopy(payload, offset, packet, 8, size);
                stream.Write(packet, 0, packet.Length);
                offset += size;
            }
            while (offset < payload.Length);
        }

        #endregion

        #region Login

        private static void WritePreLoginResponse(TdsWriter w)
        {
            // VERSION (16.0.4096.0), ENCRYPTION: not supported; option headers: token, offset, length (big endian)
            w.Byte(0x00); w.BigEndian((ushort)11); w.BigEndian((ushort)6);
            w.Byte(0x01); w.BigEndian((ushort)17); w.BigEndian((ushort)1);
            w.Byte(0xFF);
            w.Bytes(new byte[] { 16, 0, 0x10, 0x00, 0, 0 });
            // So a client that demands encryption cannot connect, whereas SQL Server can negotiate
            // TLS at this step.
            w.Byte(0x02);
        }

        private static void WriteLoginResponse(TdsWriter w)
        {
            // The database is always reported as SelraNia whatever database the login named,
            // whereas SQL Server switches to the requested database.
            w.EnvChange(1, TdsWriter.Ucs2Name("SelraNia"), TdsWriter.Ucs2Name("master"));
            w.EnvChange(7, TdsWriter.Collation, new byte[] { 0 });

            byte[] progName = TdsWriter.Ucs2Name("Microsoft SQL Server");
            w.Byte(0xAD);
            w.UShort((ushort)(1 + 4 + progName.Length + 4));
            w.Byte(1);
            w.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            w.Bytes(progName);
            w.Bytes(new byte[] { 16, 0, 0x10, 0x00 });
            w.Done(0xFD, 0, 0, 0);
        }

        #endregion

        #region Requests

        private static string ReadBatch(byte[] message)
        {
            int headers = BitConverter.ToInt32(message, 0);
            return Encoding.Unicode.GetString(message, headers, message.Length - headers);
        }

        private void AnswerRpc(TdsWriter w, byte[] message)
        {
            TdsReader r = new TdsReader(message, BitConverter.ToInt32(message, 0));
            ushort nameLength = r.UShort();
            bool executeSql = nameLength == 0xFFFF ? r.UShort() == 10 : r.Ucs2(nameLength).Equals("sp_executesql", StringComparison.OrdinalIgnoreCase);
            r.UShort(); // option flags

            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
            string unsupported = executeSql ? null : "Only sp_executesql is supported by the SQL Server stand-in";
            while (unsupported == null && !r.End)
            {
                string name = r.Ucs2(r.Byte());
                r.Byte(); // status flags
                byte type = r.Byte();
                // Only NVARCHAR, NTEXT and INTN parameters pass, and their values are kept as
                // text; SQL Server accepts every parameter type that sp_executesql allows.
                if (type != 0xE7 && type != 0x63 && type != 0x26)
                {
                    unsupported = "Parameter type " + type + " of " + name + " is not supported by the SQL Server stand-in";
                    break;
                }
                parameters.Add(new KeyValuePair<string, string>(name, type == 0x63 ? r.NText() : type == 0x26 ? r.IntN() : r.NVarChar()));
            }

            if (unsupported != null)
            {
                w.Error(unsupported);
                w.Done(0xFE, DoneError, 0xE0, 0);
                return;
            }

            // sp_executesql: the statement, the declaration of the parameters, then the parameters by name
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 2; i < parameters.Count; i++)
            {
                values[parameters[i].Key] = parameters[i].Value;
            }
            Answer(w, parameters.Count > 0 ? parameters[0].Value : "", values, true);
        }

        private void Answer(TdsWriter w, string sql, Dictionary<string, string> parameters, bool rpc)
        {
            List<ResultSet> results;
            try
            {
                results = Statements.Execute(sql, parameters, tables);
            }
            catch (StatementException ex)
            {
                w.Error(ex.Message);
                w.Done(rpc ? (byte)0xFE : (byte)0xFD, DoneError, 0, 0);
                return;
            }

            for (int i = 0; i < results.Count; i++)
            {
                w.ResultSet(results[i]);
                bool more = rpc || i < results.Count - 1;
                w.Done(rpc ? (byte)0xFF : (byte)0xFD, (ushort)(DoneCount | (more ? DoneMore : 0)), 0xC1, results[i].Rows.Count);
            }

            if (rpc)
            {
                w.Byte(0x79); // RETURNSTATUS
                w.Int(0);
                w.Done(0xFE, 0, 0xE0, 0);
            }
            else if (results.Count == 0)
            {
                w.Done(0xFD, 0, 0, 0);
            }
        }

        #endregion
    }

    public class StatementException : Exception
    {
        public StatementException(string message) : base(message)
        {
        }
    }
}
