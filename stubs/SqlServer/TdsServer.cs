// Stand-in for SQL Server: accepts TDS 7.4 clients on 127.0.0.1 without TLS and answers PRELOGIN, LOGIN7,
// SQL batches, RPCs (sp_executesql and stored procedures by name) and ATTENTION ([MS-TDS] 2.2).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace SqlServerStandIn
{
    public class TdsServer
    {
        private readonly TcpListener listener;
        private readonly SqlEngine engine = new SqlEngine();

        public TdsServer(int port)
        {
            this.listener = new TcpListener(IPAddress.Loopback, port);
        }

        /// <summary>Starts taking clients and returns the port listened on.</summary>
        public int Start()
        {
            this.listener.Start();
            Task.Run(this.AcceptClients);
            return ((IPEndPoint)this.listener.LocalEndpoint).Port;
        }

        private async Task AcceptClients()
        {
            while (true)
            {
                TcpClient client = await this.listener.AcceptTcpClientAsync();
                _ = Task.Run(() => this.Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                byte type;
                byte[] message;
                while ((message = ReadMessage(stream, out type)) != null)
                {
                    TokenWriter response = new TokenWriter();
                    try
                    {
                        switch (type)
                        {
                            case 0x12: response.PreLogin(); break;
                            // Any LOGIN7 is accepted without looking at its user, password or
                            // database, which SQL Server checks before it answers.
                            case 0x10: response.LoginAck(); break;
                            case 0x01: this.Batch(new BinaryReader(new MemoryStream(message), Encoding.Unicode), response); break;
                            case 0x03: this.Rpc(new BinaryReader(new MemoryStream(message), Encoding.Unicode), response); break;
                            case 0x06: response.Done(TokenWriter.DoneToken, 0x20, 0, 0); break;
                            default: throw new NotSupportedException("TDS packet type 0x" + type.ToString("X2"));
                        }
                    }
                    catch (Exception e)
                    {
                        response.Error(e.Message);
                        response.Done(TokenWriter.DoneToken, 0x02, 0, 0);
                    }
                    WriteMessage(stream, response.ToArray());
                }
            }
        }

        private void Batch(BinaryReader reader, TokenWriter response)
        {
            SkipAllHeaders(reader);
            byte[] text = reader.ReadBytes((int)(reader.BaseStream.Length - reader.BaseStream.Position));
            this.engine.RunBatch(Encoding.Unicode.GetString(text), new Dictionary<string, object>(), response);
        }

        private void Rpc(BinaryReader reader, TokenWriter response)
        {
            SkipAllHeaders(reader);
            ushort nameLength = reader.ReadUInt16();
            string name = null;
            if (nameLength == 0xFFFF)
            {
                ushort procId = reader.ReadUInt16();
                // Only procedure id 10 is served; SQL Server also accepts its other fixed
                // procedure ids.
                if (procId != 10)
                {
                    throw new NotSupportedException("Procedure id " + procId + " is not supported.");
                }
            }
            else
            {
                name = new string(reader.ReadChars(nameLength));
            }
            // The option flags are read and ignored, while SQL Server acts on them, for example to
            // recompile.
            reader.ReadUInt16();
            List<RpcParameter> parameters = new List<RpcParameter>();
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                parameters.Add(ReadParameter(reader));
            }
            if (name != null)
            {
                this.engine.CallProcedure(name, parameters, response);
                return;
            }
            Dictionary<string, object> values = new Dictionary<string, object>();
            // Parameter 1, the declaration list, is skipped without the checks SQL Server makes on
            // it, and output values are never sent back, unlike SQL Server.
            for (int i = 2; i < parameters.Count; i++)
            {
                values[parameters[i].Name] = parameters[i].Value;
            }
            this.engine.RunBatch((string)parameters[0].Value, values, response);
        }

        private static void SkipAllHeaders(BinaryReader reader)
        {
            reader.BaseStream.Position = reader.ReadInt32();
        }

        private static RpcParameter ReadParameter(BinaryReader reader)
        {
            RpcParameter parameter = new RpcParameter();
            parameter.Name = new string(reader.ReadChars(reader.ReadByte()));
            parameter.Output = (reader.ReadByte() & 0x01) != 0;
            byte type = reader.ReadByte();
            byte length;
            switch (type)
            {
                case 0x26:
                case 0x68:
                case 0x6D:
                case 0x6F:
                    reader.ReadByte();
                    length = reader.ReadByte();
                    parameter.Value = length == 0 ? DBNull.Value : ReadFixed(reader, type, length);
                    break;
                case 0x6A:
                case 0x6C:
                    reader.ReadBytes(2);
                    byte scale = reader.ReadByte();
                    length = reader.ReadByte();
                    if (length == 0)
                    {
                        parameter.Value = DBNull.Value;
                        break;
                    }
                    bool negative = reader.ReadByte() == 0;
                    byte[] magnitude = new byte[16];
                    reader.Read(magnitude, 0, length - 1);
                    parameter.Value = new decimal(BitConverter.ToInt32(magnitude, 0), BitConverter.ToInt32(magnitude, 4), BitConverter.ToInt32(magnitude, 8), negative, scale);
                    break;
                case 0xE7:
                    ushort maxLength = reader.ReadUInt16();
                    reader.ReadBytes(5);
                    parameter.Value = maxLength == 0xFFFF ? ReadPartlyLengthPrefixed(reader) : ReadUnicode(reader, reader.ReadUInt16());
                    break;
                // Any other parameter type gives this error, while SQL Server accepts many more,
                // such as varbinary and uniqueidentifier.
                default:
                    throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported.");
            }
            return parameter;
        }

        private static object ReadFixed(BinaryReader reader, byte type, byte length)
        {
            if (type == 0x68)
            {
                return reader.ReadByte() != 0;
            }
            if (type == 0x6D)
            {
                return length == 4 ? reader.ReadSingle() : reader.ReadDouble();
            }
            if (type == 0x6F)
            {
                int days = reader.ReadInt32();
                return new DateTime(1900, 1, 1).AddDays(days).AddMilliseconds(reader.ReadUInt32() / 0.3);
            }
            switch (length)
            {
                case 1: return (long)reader.ReadByte();
                case 2: return (long)reader.ReadInt16();
                case 4: return (long)reader.ReadInt32();
                default: return reader.ReadInt64();
            }
        }

        private static object ReadUnicode(BinaryReader reader, int length)
        {
            return length == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(reader.ReadBytes(length));
        }

        private static object ReadPartlyLengthPrefixed(BinaryReader reader)
        {
            if (reader.ReadUInt64() == ulong.MaxValue)
            {
                return DBNull.Value;
            }
            MemoryStream text = new MemoryStream();
            int chunk;
            while ((chunk = reader.ReadInt32()) != 0)
            {
                text.Write(reader.ReadBytes(chunk));
            }
            return Encoding.Unicode.GetString(text.ToArray());
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(stream, header))
                {
                    return null;
                }
                type = header[0];
                byte[] payload = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFully(stream, payload))
                {
                    return null;
                }
                message.Write(payload);
            }
            while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            try
            {
                stream.ReadExactly(buffer);
                return true;
            }
            catch (Exception e) when (e is EndOfStreamException || e is IOException)
            {
                return false;
            }
        }

        private static void WriteMessage(Stream stream, byte[] payload)
        {
            // Packets are always at most 4096 bytes, whatever packet size the client asks for in
            // LOGIN7; SQL Server uses the negotiated size.
            const int PacketData = 4096 - 8;
            byte packetId = 1;
            int offset = 0;
            do
            {
                int size = Math.Min(PacketData, payload.Length - offset);
                bool last = offset + size == payload.Length;
                int length = size + 8;
                // The SPID bytes are always 0, where SQL Server puts the session's id.
                stream.Write(new byte[] { 0x04, (byte)(last ? 0x01 : 0x00), (byte)(length >> 8), (byte)length, 0, 0, packetId++, 0 });
                stream.Write(payload, offset, size);
                offset += size;
            }
            while (offset < payload.Length);
        }
    }

    /// <summary>One parameter of an RPC request: its name as the client sent it, its value, and whether it is an output.</summary>
    public class RpcParameter
    {
        public string Name { get; set; }
        public object Value { get; set; }
        public bool Output { get; set; }
    }
}
