// Stand-in for SQL Server: one client connection, speaking the TDS messages that Microsoft.Data.SqlClient
// sends without encryption (pre-login, login, SQL batch, sp_executesql RPC, transaction requests).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// Serves one client connection on its own thread, reading whole TDS messages and answering
    /// each, except pre-login, with one tabular-result message. A disconnect or failure rolls back
    /// any open transaction. Any unsupported message type, procedure or transaction request throws
    /// and ends only this connection, where SQL Server would answer with an error token and keep it
    /// open.
    /// </summary>
    internal class TdsSession
    {
        private const byte PreLogin = 0x12, Login7 = 0x10, SqlBatch = 0x01, Rpc = 0x03, Attention = 0x06,
            TransactionManager = 0x0E, TabularResult = 0x04;
        private const byte StatusEndOfMessage = 0x01, StatusResetConnection = 0x08;
        private const ushort ProcIdExecuteSql = 10;

        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly string _folder;
        private readonly string _schema;
        private int _packetSize = 4096;
        private SqliteConnection _db;
        private SqliteTransaction _transaction;
        private long _transactionId;

        public TdsSession(TcpClient client, string folder, string schema)
        {
            _client = client;
            _stream = client.GetStream();
            _folder = folder;
            _schema = schema;
        }

        public void Serve()
        {
            try
            {
                while (ReadMessage(out byte type, out byte status, out byte[] data))
                {
                    // The reset flag only rolls back an open transaction here, whereas SQL Server
                    // also resets the session's state, such as temporary tables and SET options.
                    if ((status & StatusResetConnection) != 0)
                        EndTransaction(false);
                    TokenWriter w = new TokenWriter();
                    switch (type)
                    {
                        case PreLogin: SendPreLogin(); continue;
                        case Login7: Login(data, w); break;
                        case SqlBatch: Batch(data, w); break;
                        case Rpc: RemoteCall(data, w); break;
                        case TransactionManager: TransactionRequest(data, w); break;
                        // Attention is only acknowledged, since each request here runs to its end
                        // before the next message is read, whereas SQL Server cancels the request
                        // still running.
                        case Attention: w.Done(TokenWriter.DoneToken, TokenWriter.DoneAttention, 0, 0); break;
                        default: throw new InvalidDataException("Unsupported TDS message type " + type);
                    }
                    Send(TabularResult, w.ToArray());
                }
            }
            catch (Exception ex)
            {
                // Only this connection ends; the others go on.
                Console.Error.WriteLine("connection closed: " + ex.Message);
            }
            finally
            {
                EndTransaction(false);
                _db?.Dispose();
                _client.Dispose();
            }
        }

        private bool ReadMessage(out byte type, out byte status, out byte[] data)
        {
            MemoryStream message = new MemoryStream();
            type = 0;
            status = 0;
            byte[] header = new byte[8];
            bool first = true;
            while (true)
            {
                if (!ReadExactly(header))
                {
                    data = null;
                    return false;
                }
                if (first)
                {
                    type = header[0];
                    status = header[1];
                    first = false;
                }
                int length = (header[2] << 8) | header[3];
                byte[] body = new byte[length - 8];
                if (!ReadExactly(body))
                    throw new IOException("Connection closed inside a packet");
                message.Write(body, 0, body.Length);
                if ((header[1] & StatusEndOfMessage) != 0)
                    break;
            }
            data = message.ToArray();
            return true;
        }

        private bool ReadExactly(byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = _stream.Read(buffer, read, buffer.Length - read);
                if (n == 0)
                {
                    if (read == 0)
                        return false;
                    throw new IOException("Connection closed inside a packet");
                }
                read += n;
            }
            return true;
        }

        private void Send(byte type, byte[] payload)
        {
            int chunk = _packetSize - 8;
            byte packetId = 1;
            int offset = 0;
            do
            {
                int length = Math.Min(chunk, payload.Length - offset);
                bool last = offset + length >= payload.Length;
                byte[] packet = new byte[length + 8];
                packet[0] = type;
                packet[1] = last ? StatusEndOfMessage : (byte)0;
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[6] = packetId++;
                Buffer.BlockCopy(payload, offset, packet, 8, length);
                _stream.Write(packet, 0, packet.Length);
                offset += length;
            } while (offset < payload.Length);
        }

        /// <summary>
        /// Answers with the server's version and that encryption is not supported.
        /// </summary>
        private void SendPreLogin()
        {
            byte[][] options =
            {
                new byte[] { 16, 0, 0x03, 0xE8, 0, 0 }, // version 16.0.1000
                new byte[] { 0x02 },                    // encryption not supported
                new byte[] { 0 },                       // instance
                new byte[] { 0, 0, 0, 0 },              // thread id
                new byte[] { 0 },                       // no MARS
            };
            MemoryStream ms = new MemoryStream();
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                ms.Write(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length });
                offset += options[i].Length;
            }
            ms.WriteByte(0xFF);
            foreach (byte[] option in options)
                ms.Write(option);
            Send(TabularResult, ms.ToArray());
        }

        /// <summary>
        /// Takes any user and password; the login's database picks the SQLite file, made from the
        /// schema script the first time that the name is seen.
        /// </summary>
        private void Login(byte[] data, TokenWriter w)
        {
            int packetSize = BitConverter.ToInt32(data, 8);
            if (packetSize >= 512 && packetSize <= 32767)
                _packetSize = packetSize;
            int dbOffset = BitConverter.ToUInt16(data, 68), dbLength = BitConverter.ToUInt16(data, 70);
            // An empty database name gives master here, whereas SQL Server would use the login's
            // default database.
            string database = dbLength > 0 ? Encoding.Unicode.GetString(data, dbOffset, dbLength * 2) : "master";
            _db = Database.Open(_folder, database, _schema);

            w.EnvChange(1, database, "master");
            w.EnvChangeBytes(7, TokenWriter.Collation, new byte[0]);
            w.LoginAck();
            w.EnvChange(4, _packetSize.ToString(), "4096");
            w.Done(TokenWriter.DoneToken, 0, 0, 0);
        }

        private static int SkipAllHeaders(byte[] data)
        {
            return BitConverter.ToInt32(data, 0);
        }

        private void Batch(byte[] data, TokenWriter w)
        {
            int start = SkipAllHeaders(data);
            string sql = Encoding.Unicode.GetString(data, start, data.Length - start);
            bool failed = new Executor(_db, _transaction, w).Run(sql, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase));
            w.Done(TokenWriter.DoneToken, failed ? TokenWriter.DoneError : (ushort)0, 0, 0);
        }

        /// <summary>
        /// sp_executesql: the first parameter is the statement text, the second the parameter
        /// declarations (not needed, since every value comes typed), the rest the values.
        /// </summary>
        private void RemoteCall(byte[] data, TokenWriter w)
        {
            TdsReader r = new TdsReader(data, SkipAllHeaders(data));
            ushort nameLength = r.UInt16();
            bool executeSql = nameLength == 0xFFFF
                ? r.UInt16() == ProcIdExecuteSql
                : string.Equals(r.Unicode(nameLength), "sp_executesql", StringComparison.OrdinalIgnoreCase);
            if (!executeSql)
                throw new InvalidDataException("Only sp_executesql is supported as an RPC");
            r.UInt16(); // option flags

            string sql = null;
            Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; !r.AtEnd; i++)
            {
                string name = r.Unicode(r.Byte());
                r.Byte(); // status flags
                object value = r.TypedValue();
                if (i == 0)
                    sql = (string)value;
                else if (i > 1)
                    parameters[name.StartsWith("@") ? name : "@" + name] = value;
            }
            bool failed = new Executor(_db, _transaction, w).Run(sql, parameters);
            w.ReturnStatus(failed ? -6 : 0);
            w.Done(TokenWriter.DoneProcToken, failed ? TokenWriter.DoneError : (ushort)0, 0, 0);
        }

        private void TransactionRequest(byte[] data, TokenWriter w)
        {
            TdsReader r = new TdsReader(data, SkipAllHeaders(data));
            ushort request = r.UInt16();
            byte[] descriptor = BitConverter.GetBytes(_transactionId);
            switch (request)
            {
                case 5: // begin
                    _transaction = _db.BeginTransaction();
                    descriptor = BitConverter.GetBytes(++_transactionId);
                    w.EnvChangeBytes(8, descriptor, new byte[0]);
                    break;
                case 7: // commit
                    EndTransaction(true);
                    w.EnvChangeBytes(9, new byte[0], descriptor);
                    break;
                case 8: // rollback
                    EndTransaction(false);
                    w.EnvChangeBytes(10, new byte[0], descriptor);
                    break;
                default:
                    throw new InvalidDataException("Unsupported transaction request " + request);
            }
            w.Done(TokenWriter.DoneToken, 0, 0, 0);
        }

        private void EndTransaction(bool commit)
        {
            if (_transaction == null)
                return;
            if (commit)
                _transaction.Commit();
            else
                _transaction.Rollback();
            _transaction.Dispose();
            _transaction = null;
        }
    }
}
