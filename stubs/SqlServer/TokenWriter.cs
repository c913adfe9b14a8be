// Stand-in for SQL Server: writes the tokens of one TDS response ([MS-TDS] 2.2.7) and the values in them.
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public enum SqlType
    {
        Int,
        BigInt,
        Bit,
        Float,
        Decimal,
        DateTime,
        NVarChar
    }

    public class TokenWriter
    {
        public const byte DoneToken = 0xFD;
        public const byte DoneProcToken = 0xFE;
        public const byte DoneInProcToken = 0xFF;

        // SQL_Latin1_General_CP1_CI_AS
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly DateTime BaseDate = new DateTime(1900, 1, 1);
        private readonly MemoryStream buffer = new MemoryStream();
        private readonly BinaryWriter writer;

        public TokenWriter()
        {
            this.writer = new BinaryWriter(this.buffer, Encoding.Unicode);
        }

        public byte[] ToArray()
        {
            return this.buffer.ToArray();
        }

        /// <summary>VERSION, then ENCRYPTION = not supported, so that the client starts no TLS.</summary>
        public void PreLogin()
        {
            // This is a fixed reply that ignores the client's PRELOGIN options, whereas SQL Server
            // answers those options and can demand encryption.
            this.writer.Write(new byte[] { 0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF });
            this.writer.Write(new byte[] { 0x10, 0x00, 0x00, 0x00, 0x00, 0x00, 0x02 });
        }

        public void LoginAck()
        {
            // Only the collation change is sent; SQL Server's login answer also carries changes
            // such as database, language and packet size.
            this.writer.Write((byte)0xE3);
            this.writer.Write((ushort)8);
            this.writer.Write((byte)7);
            this.writer.Write((byte)Collation.Length);
            this.writer.Write(Collation);
            this.writer.Write((byte)0);
            const string Program = "SQL Server stand-in";
            this.writer.Write((byte)0xAD);
            this.writer.Write((ushort)(10 + Program.Length * 2));
            this.writer.Write((byte)1);
            // TDS 7.4 is claimed whatever version the client offers, while SQL Server answers with
            // a version both sides support.
            this.writer.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            this.BVarChar(Program);
            this.writer.Write(new byte[] { 0x10, 0x00, 0x00, 0x00 });
            this.Done(DoneToken, 0, 0, 0);
        }

        public void Done(byte token, int status, int command, long rows)
        {
            this.writer.Write(token);
            this.writer.Write((ushort)status);
            this.writer.Write((ushort)command);
            this.writer.Write(rows);
        }

        public void Error(string message)
        {
            this.writer.Write((byte)0xAA);
            this.writer.Write((ushort)(14 + message.Length * 2));
            // The error number, state and class are fixed, and the server and procedure names are
            // empty; SQL Server reports the real number, server, procedure and line.
            this.writer.Write(50000);
            this.writer.Write((byte)1);
            this.writer.Write((byte)16);
            this.writer.Write((ushort)message.Length);
            this.writer.Write(Encoding.Unicode.GetBytes(message));
            this.BVarChar(string.Empty);
            this.BVarChar(string.Empty);
            this.writer.Write(1);
        }

        public void ReturnStatus(int status)
        {
            this.writer.Write((byte)0x79);
            this.writer.Write(status);
        }

        public void ReturnValue(int ordinal, string name, SqlType type, object value)
        {
            byte scale = ScaleOf(value);
            this.writer.Write((byte)0xAC);
            this.writer.Write((ushort)ordinal);
            this.BVarChar(name);
            this.writer.Write((byte)0x01);
            this.writer.Write(0);
            this.writer.Write((ushort)0);
            this.TypeInfo(type, scale);
            this.Value(type, value, scale);
        }

        /// <summary>Writes COLMETADATA and a ROW for each row that the reader yields; returns the row count.</summary>
        public int ResultSet(SqliteDataReader reader)
        {
            int count = reader.FieldCount;
            SqlType[] types = new SqlType[count];
            for (int i = 0; i < count; i++)
            {
                types[i] = TypeOf(reader.GetDataTypeName(i));
            }
            List<object[]> rows = new List<object[]>();
            while (reader.Read())
            {
                object[] row = new object[count];
                reader.GetValues(row);
                rows.Add(row);
            }
            this.writer.Write((byte)0x81);
            this.writer.Write((ushort)count);
            byte[] scales = new byte[count];
            for (int i = 0; i < count; i++)
            {
                scales[i] = types[i] == SqlType.Decimal ? rows.Select(row => ScaleOf(row[i])).DefaultIfEmpty().Max() : (byte)0;
                this.writer.Write(0);
                this.writer.Write((ushort)0x0001);
                this.TypeInfo(types[i], scales[i]);
                this.BVarChar(reader.GetName(i));
            }
            foreach (object[] row in rows)
            {
                this.writer.Write((byte)0xD1);
                for (int i = 0; i < count; i++)
                {
                    this.Value(types[i], row[i], scales[i]);
                }
            }
            return rows.Count;
        }

        /// <summary>The type SQL Server would report for a declared type name such as INT or NVARCHAR(50).</summary>
        public static SqlType TypeOf(string declared)
        {
            switch ((declared ?? string.Empty).Split('(')[0].Trim().ToUpperInvariant())
            {
                case "INT":
                case "INTEGER": return SqlType.Int;
                case "BIGINT": return SqlType.BigInt;
                case "BIT": return SqlType.Bit;
                case "FLOAT":
                // REAL becomes an 8-byte float here, while SQL Server sends real in 4 bytes.
                case "REAL": return SqlType.Float;
                case "DECIMAL":
                case "NUMERIC":
                // MONEY is sent as decimal here; SQL Server sends money with its own money type.
                case "MONEY": return SqlType.Decimal;
                case "DATETIME":
                // DATE is sent as datetime here, while SQL Server uses its own date type.
                case "DATE": return SqlType.DateTime;
                default: return SqlType.NVarChar;
            }
        }

        private static byte ScaleOf(object value)
        {
            decimal number;
            return decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? number.Scale : (byte)0;
        }

        private void TypeInfo(SqlType type, byte scale)
        {
            switch (type)
            {
                case SqlType.Int: this.writer.Write(new byte[] { 0x26, 4 }); break;
                case SqlType.BigInt: this.writer.Write(new byte[] { 0x26, 8 }); break;
                case SqlType.Bit: this.writer.Write(new byte[] { 0x68, 1 }); break;
                case SqlType.Float: this.writer.Write(new byte[] { 0x6D, 8 }); break;
                case SqlType.Decimal: this.writer.Write(new byte[] { 0x6A, 17, 38, scale }); break;
                case SqlType.DateTime: this.writer.Write(new byte[] { 0x6F, 8 }); break;
                default:
                    // Every text column is sent as nvarchar(max), whereas SQL Server sends the
                    // declared length of nvarchar(n).
                    this.writer.Write(new byte[] { 0xE7, 0xFF, 0xFF });
                    this.writer.Write(Collation);
                    break;
            }
        }

        private void Value(SqlType type, object value, byte scale)
        {
            if (value == null || value is DBNull)
            {
                if (type == SqlType.NVarChar)
                {
                    this.writer.Write(ulong.MaxValue);
                }
                else
                {
                    this.writer.Write((byte)0);
                }
                return;
            }
            CultureInfo invariant = CultureInfo.InvariantCulture;
            switch (type)
            {
                case SqlType.Int:
                    this.writer.Write((byte)4);
                    this.writer.Write(Convert.ToInt32(value, invariant));
                    break;
                case SqlType.BigInt:
                    this.writer.Write((byte)8);
                    this.writer.Write(Convert.ToInt64(value, invariant));
                    break;
                case SqlType.Bit:
                    this.writer.Write((byte)1);
                    this.writer.Write((byte)(Convert.ToBoolean(value, invariant) ? 1 : 0));
                    break;
                case SqlType.Float:
                    this.writer.Write((byte)8);
                    this.writer.Write(Convert.ToDouble(value, invariant));
                    break;
                case SqlType.Decimal:
                    SqlDecimal number = SqlDecimal.ConvertToPrecScale(new SqlDecimal(Convert.ToDecimal(value, invariant)), 38, scale);
                    this.writer.Write((byte)17);
                    this.writer.Write((byte)(number.IsPositive ? 1 : 0));
                    foreach (int part in number.Data)
                    {
                        this.writer.Write(part);
                    }
                    break;
                case SqlType.DateTime:
                    DateTime time = Convert.ToDateTime(value, invariant);
                    this.writer.Write((byte)8);
                    this.writer.Write((time.Date - BaseDate).Days);
                    this.writer.Write((int)Math.Round(time.TimeOfDay.TotalMilliseconds * 0.3));
                    break;
                default:
                    byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, invariant));
                    this.writer.Write((ulong)text.Length);
                    if (text.Length > 0)
                    {
                        this.writer.Write(text.Length);
                        this.writer.Write(text);
                    }
                    this.writer.Write(0);
                    break;
            }
        }

        private void BVarChar(string text)
        {
            this.writer.Write((byte)text.Length);
            this.writer.Write(Encoding.Unicode.GetBytes(text));
        }
    }
}
