// Part of the stand-in for Microsoft SQL Server (see Program.cs): the TDS packets and tokens.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SqlServerStub
{
    /// <summary>
    /// Describes result sets as typed columns and rows, reads a client's parameter values from a
    /// byte array at a moving position, and writes answer tokens into a growing buffer that ToArray
    /// hands back; strings always go out in the one fixed collation.
    /// </summary>
    public enum SqlType
    {
        BigInt,
        Int,
        Bit,
        Float,
        DateTime,
        NVarChar,
        NVarCharMax,
        Binary8
    }

    public class Column
    {
        public string Name;
        public SqlType Type;

        public Column(string name, SqlType type)
        {
            Name = name;
            Type = type;
        }
    }

    public class ResultSet
    {
        public Column[] Columns;
        public List<object[]> Rows = new List<object[]>();

        public ResultSet(params Column[] columns)
        {
            Columns = columns;
        }
    }

    /// <summary>
    /// Reads the values of a client's request.
    /// </summary>
    class TdsReader
    {
        private readonly byte[] data;
        private int pos;

        public TdsReader(byte[] data, int pos)
        {
            this.data = data;
            this.pos = pos;
        }

        public bool End { get { return pos >= data.Length; } }

        public byte Byte() { return data[pos++]; }

        public ushort UShort() { pos += 2; return BitConverter.ToUInt16(data, pos - 2); }

        public string Ucs2(int chars) { pos += chars * 2; return Encoding.Unicode.GetString(data, pos - chars * 2, chars * 2); }

        /// <summary>
        /// The TYPE_INFO rest (max length, collation) and the value of an NTEXT (a long statement).
        /// </summary>
        public string NText()
        {
            pos += 4 + 5;
            int length = BitConverter.ToInt32(data, pos);
            pos += 4;
            return length < 0 ? null : Ucs2(length / 2);
        }

        /// <summary>
        /// The TYPE_INFO rest (max length, collation) and the value of an NVARCHAR, PLP when NVARCHAR(MAX).
        /// </summary>
        public string NVarChar()
        {
            ushort maxLength = UShort();
            pos += 5;
            if (maxLength != 0xFFFF)
            {
                ushort length = UShort();
                return length == 0xFFFF ? null : Ucs2(length / 2);
            }

            ulong total = BitConverter.ToUInt64(data, pos);
            pos += 8;
            if (total == ulong.MaxValue)
            {
                return null;
            }
            MemoryStream value = new MemoryStream();
            int chunk;
            while ((chunk = BitConverter.ToInt32(data, pos)) != 0)
            {
                value.Write(data, pos + 4, chunk);
                pos += 4 + chunk;
            }
            pos += 4;
            return Encoding.Unicode.GetString(value.ToArray());
        }

        /// <summary>
        /// The TYPE_INFO rest (max length) and the value of an INTN (a number parameter), as text; null for NULL.
        /// </summary>
        public string IntN()
        {
            pos++;
            int length = Byte();
            pos += length;
            return length == 0 ? null : length == 8 ? BitConverter.ToInt64(data, pos - 8).ToString(CultureInfo.InvariantCulture)
                : length == 4 ? BitConverter.ToInt32(data, pos - 4).ToString(CultureInfo.InvariantCulture)
                : length == 2 ? BitConverter.ToInt16(data, pos - 2).ToString(CultureInfo.InvariantCulture) : data[pos - 1].ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Writes the tokens of the server's answers.
    /// </summary>
    class TdsWriter
    {
        /// <summary>
        /// Latin1_General_CI_AS
        /// </summary>
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly MemoryStream buffer = new MemoryStream();

        public byte[] ToArray() { return buffer.ToArray(); }

        public void Byte(byte value) { buffer.WriteByte(value); }

        public void Bytes(byte[] value) { buffer.Write(value, 0, value.Length); }

        public void UShort(ushort value) { Bytes(BitConverter.GetBytes(value)); }

        public void Int(int value) { Bytes(BitConverter.GetBytes(value)); }

        public void BigEndian(ushort value) { Byte((byte)(value >> 8)); Byte((byte)value); }

        /// <summary>
        /// B_VARCHAR: length in characters, then UCS-2.
        /// </summary>
        public static byte[] Ucs2Name(string value)
        {
            byte[] text = Encoding.Unicode.GetBytes(value);
            byte[] res = new byte[text.Length + 1];
            res[0] = (byte)value.Length;
            Buffer.BlockCopy(text, 0, res, 1, text.Length);
            return res;
        }

        public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            Byte(0xE3);
            if (type == 7)
            {
                UShort((ushort)(1 + 1 + newValue.Length + oldValue.Length));
                Byte(type);
                Byte((byte)newValue.Length);
            }
            else
            {
                UShort((ushort)(1 + newValue.Length + oldValue.Length));
                Byte(type);
            }
            Bytes(newValue);
            Bytes(oldValue);
        }

        public void Done(byte token, ushort status, ushort command, long rowCount)
        {
            Byte(token);
            UShort(status);
            UShort(command);
            Bytes(BitConverter.GetBytes(rowCount));
        }

        public void Error(string message)
        {
            byte[] text = Encoding.Unicode.GetBytes(message);
            byte[] server = Ucs2Name("SelraNia");
            Byte(0xAA);
            UShort((ushort)(4 + 1 + 1 + 2 + text.Length + server.Length + 1 + 4));
            Int(50000);
            Byte(1);
            Byte(16);
            UShort((ushort)message.Length);
            Bytes(text);
            Bytes(server);
            Byte(0);
            Int(1);
        }

        public void ResultSet(ResultSet resultSet)
        {
            Byte(0x81);
            UShort((ushort)resultSet.Columns.Length);
            // Every column is announced with user type 0 and as nullable, whatever its data; a
            // real SQL Server reports each column's own user type and nullability.
            foreach (Column column in resultSet.Columns)
            {
                Int(0); // user type
                UShort(0x0001); // nullable
                TypeInfo(column.Type);
                Bytes(Ucs2Name(column.Name));
            }

            foreach (object[] row in resultSet.Rows)
            {
                Byte(0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    Value(resultSet.Columns[i].Type, row[i]);
                }
            }
        }

        private void TypeInfo(SqlType type)
        {
            switch (type)
            {
                case SqlType.BigInt: Byte(0x26); Byte(8); break;
                case SqlType.Int: Byte(0x26); Byte(4); break;
                case SqlType.Bit: Byte(0x68); Byte(1); break;
                case SqlType.Float: Byte(0x6D); Byte(8); break;
                case SqlType.DateTime: Byte(0x6F); Byte(8); break;
                // NVARCHAR columns are always declared 8000 bytes long in the fixed collation,
                // where a real server declares each column's own length and collation.
                case SqlType.NVarChar: Byte(0xE7); UShort(8000); Bytes(Collation); break;
                case SqlType.NVarCharMax: Byte(0xE7); UShort(0xFFFF); Bytes(Collation); break;
                case SqlType.Binary8: Byte(0xAD); UShort(8); break;
            }
        }

        private void Value(SqlType type, object value)
        {
            if (value == null)
            {
                switch (type)
                {
                    case SqlType.NVarChar: UShort(0xFFFF); break;
                    case SqlType.NVarCharMax: Bytes(BitConverter.GetBytes(ulong.MaxValue)); break;
                    case SqlType.Binary8: UShort(0xFFFF); break;
                    default: Byte(0); break;
                }
                return;
            }

            switch (type)
            {
                case SqlType.BigInt: Byte(8); Bytes(BitConverter.GetBytes(Convert.ToInt64(value, CultureInfo.InvariantCulture))); break;
                case SqlType.Int: Byte(4); Int(Convert.ToInt32(value, CultureInfo.InvariantCulture)); break;
                case SqlType.Bit: Byte(1); Byte((byte)(Convert.ToBoolean(value, CultureInfo.InvariantCulture) ? 1 : 0)); break;
                case SqlType.Float: Byte(8); Bytes(BitConverter.GetBytes(Convert.ToDouble(value, CultureInfo.InvariantCulture))); break;
                case SqlType.DateTime:
                    DateTime date = value is DateTime ? (DateTime)value : DateTime.Parse(value.ToString(), CultureInfo.InvariantCulture);
                    Byte(8);
                    Int((date.Date - new DateTime(1900, 1, 1)).Days);
                    Int((int)Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3));
                    break;
                case SqlType.NVarChar:
                    byte[] text = Encoding.Unicode.GetBytes(value.ToString());
                    UShort((ushort)text.Length);
                    Bytes(text);
                    break;
                case SqlType.NVarCharMax:
                    byte[] plp = Encoding.Unicode.GetBytes(value.ToString());
                    Bytes(BitConverter.GetBytes((ulong)plp.Length));
                    if (plp.Length > 0)
                    {
                        Int(plp.Length);
                        Bytes(plp);
                    }
                    Int(0);
                    break;
                case SqlType.Binary8:
                    byte[] bytes = BitConverter.GetBytes(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                    Array.Reverse(bytes);
                    UShort(8);
                    Bytes(bytes);
                    break;
            }
        }
    }
}
