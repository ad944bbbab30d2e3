// SqlServerStub: a stand-in for Microsoft SQL Server, so that CommonLib's tests and example can run
// where SQL Server can't be had. It listens on 127.0.0.1 only, speaks the part of TDS 7.4 that
// System.Data.SqlClient uses (prelogin without TLS, login, SQL batches, sp_executesql, transactions,
// attention) and hands each SQL text unchanged to SQLite, one connection per client. It does not
// check credentials, encrypt, support MARS, translate T-SQL, run stored procedures or keep more than
// the one database file; tables are created with SQLite DDL.
// Usage: dotnet run --project stubs/SqlServerStub -- PORT DATABASE_FILE
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlServerStub
{
    /// <summary>
    /// One client connection: reads its TDS messages and answers them from its own SQLite connection
    /// </summary>
    public class Program
    {
        #region Private Members
        // Chinese_Taiwan_Stroke_CI_AS: LCID 0x0404, code page 950
        private static readonly byte[] m_Collation = { 0x04, 0x04, 0xD0, 0x00, 0x00 };
        private static Encoding m_VarCharEncoding;
        private static string m_DatabaseFile;
        private NetworkStream m_Stream;
        private SqliteConnection m_Db;
        private MemoryStream m_Out = new MemoryStream();
        private BinaryWriter m_Writer;
        private int m_PacketSize = 4096;
        private long m_TransactionID;
        #endregion

        #region Main
        /// <summary>
        /// Listens on 127.0.0.1:args[0] and serves the SQLite file args[1]
        /// </summary>
        public static void Main(string[] args)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            m_VarCharEncoding = Encoding.GetEncoding(950);
            m_DatabaseFile = args[1];
            TcpListener Listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            Listener.Start();
            Console.WriteLine("SqlServerStub listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                Program Session = new Program(Listener.AcceptTcpClient());
                new Thread(Session.Run) { IsBackground = true }.Start();
            }
        }
        #endregion

        #region Program
        private Program(TcpClient Client)
        {
            m_Stream = Client.GetStream();
            m_Writer = new BinaryWriter(m_Out, Encoding.Unicode);
        }
        #endregion

        #region Run
        /// <summary>
        /// Answers the client's messages until it goes
        /// </summary>
        private void Run()
        {
            using (m_Stream)
            using (m_Db = new SqliteConnection("Data Source=" + m_DatabaseFile))
            {
                m_Db.Open();
                // SCOPE_IDENTITY here is SQLite's last inserted rowid on this connection, which is
                // 0 before any insert, where SQL Server's gives NULL.
                m_Db.CreateFunction("SCOPE_IDENTITY", () => raw.sqlite3_last_insert_rowid(m_Db.Handle));
                try
                {
                    byte Type, Status;
                    byte[] Data;
                    // A message with the reset status bit makes SQL Server reset the whole
                    // session; here only an open transaction is rolled back, and nothing else of
                    // the session changes.
                    while (ReadMessage(out Type, out Status, out Data))
                    {
                        // a pooled connection being reused
                        if ((Status & 0x08) != 0 && raw.sqlite3_get_autocommit(m_Db.Handle) == 0)
                            Execute("ROLLBACK");
                        switch (Type)
                        {
                            case 0x12:
                                Prelogin();
                                break;
                            case 0x10:
                                Login(Data);
                                break;
                            case 0x01:
                                int HeadersLength = BitConverter.ToInt32(Data, 0);
                                Batch(Encoding.Unicode.GetString(Data, HeadersLength, Data.Length - HeadersLength), new Dictionary<string, object>());
                                break;
                            case 0x03:
                                ExecuteSql(Data);
                                break;
                            case 0x0E:
                                TransactionRequest(Data);
                                break;
                            // SQL Server cancels the running request on attention; here each
                            // request has finished before the next message is read, so the reply
                            // is only the acknowledging DONE.
                            case 0x06:
                                Done(0x0020, 0, 0);
                                break;
                        }
                        Send();
                    }
                }
                catch (Exception)
                {
                    // the client went, or sent what this stand-in does not take: end its connection
                }
            }
        }
        #endregion

        #region ReadMessage
        /// <summary>
        /// Reads one client message, gathered from its packets until EOM
        /// </summary>
        private bool ReadMessage(out byte Type, out byte Status, out byte[] Data)
        {
            MemoryStream Message = new MemoryStream();
            byte[] Header = new byte[8];
            Type = Status = 0;
            Data = null;
            do
            {
                if (m_Stream.ReadAtLeast(Header, 8, false) < 8)
                    return false;
                if (Message.Length == 0)
                {
                    Type = Header[0];
                    Status = Header[1];
                }
                byte[] Body = new byte[(Header[2] << 8 | Header[3]) - 8];
                m_Stream.ReadExactly(Body);
                Message.Write(Body);
            } while ((Header[1] & 0x01) == 0);
            Data = Message.ToArray();
            return true;
        }
        #endregion

        #region Send
        /// <summary>
        /// Sends what was written as a tabular result, in packets within the packet size
        /// </summary>
        private void Send()
        {
            byte[] Data = m_Out.ToArray();
            m_Out.SetLength(0);
            int Offset = 0;
            do
            {
                int Length = Math.Min(m_PacketSize - 8, Data.Length - Offset);
                byte Status = (byte)(Offset + Length == Data.Length ? 0x01 : 0x00);
                // Every packet goes out with SPID 0 and packet number 1; SQL Server puts the
                // session's SPID there and numbers its packets in sequence.
                m_Stream.Write(new byte[] { 0x04, Status, (byte)((Length + 8) >> 8), (byte)(Length + 8), 0, 0, 1, 0 });
                m_Stream.Write(Data, Offset, Length);
                Offset += Length;
            } while (Offset < Data.Length);
        }
        #endregion

        #region Prelogin and Login
        /// <summary>
        /// PRELOGIN: VERSION 15.0, ENCRYPTION not supported, INSTOPT 0, MARS off
        /// </summary>
        private void Prelogin()
        {
            m_Writer.Write(new byte[] { 0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF,
                15, 0, 0x07, 0xD0, 0, 0, 2, 0, 0 });
        }

        /// <summary>
        /// LOGIN7: database, collation, LOGINACK for TDS 7.4, the client's packet size
        /// </summary>
        private void Login(byte[] Data)
        {
            m_PacketSize = BitConverter.ToInt32(Data, 8);
            // The database reported is always CommonLib, whatever the login asked for; SQL Server
            // opens the requested database or fails the login.
            EnvChange(1, VarChar("CommonLib"), VarChar("master"));
            EnvChange(7, VarByte(m_Collation), VarByte(new byte[0]));
            string ProgName = "SqlServerStub";
            m_Writer.Write((byte)0xAD);
            m_Writer.Write((ushort)(1 + 4 + 1 + ProgName.Length * 2 + 4));
            m_Writer.Write(new byte[] { 1, 0x74, 0x00, 0x00, 0x04 });
            m_Writer.Write(VarChar(ProgName));
            m_Writer.Write(new byte[] { 15, 0, 0, 0 });
            EnvChange(4, VarChar(m_PacketSize.ToString()), VarChar("4096"));
            Done(0, 0, 0);
        }
        #endregion

        #region TransactionRequest
        /// <summary>
        /// Transaction manager request: 5 begin, 7 commit, 8 rollback
        /// </summary>
        private void TransactionRequest(byte[] Data)
        {
            ushort Request = BitConverter.ToUInt16(Data, BitConverter.ToInt32(Data, 0));
            if (Request == 5)
            {
                Execute("BEGIN");
                EnvChange(8, VarByte(BitConverter.GetBytes(++m_TransactionID)), VarByte(new byte[0]));
            }
            else
            {
                Execute(Request == 7 ? "COMMIT" : "ROLLBACK");
                EnvChange((byte)(Request == 7 ? 9 : 10), VarByte(new byte[0]), VarByte(BitConverter.GetBytes(m_TransactionID)));
            }
            Done(0, 0, 0);
        }

        private void Execute(string Sql)
        {
            using (SqliteCommand Command = new SqliteCommand(Sql, m_Db))
                Command.ExecuteNonQuery();
        }
        #endregion

        #region ExecuteSql
        /// <summary>
        /// RPC sp_executesql: @stmt, @params, then the parameters by name
        /// </summary>
        private void ExecuteSql(byte[] Data)
        {
            // ALL_HEADERS, ProcIDSwitch 0xFFFF, ProcID 10, OptionFlags
            int Offset = BitConverter.ToInt32(Data, 0) + 6;
            List<object> Values = new List<object>();
            Dictionary<string, object> Parameters = new Dictionary<string, object>();
            while (Offset < Data.Length)
            {
                string Name = Encoding.Unicode.GetString(Data, Offset + 1, Data[Offset] * 2);
                Offset += 1 + Data[Offset] * 2 + 1;
                object Value = ReadValue(Data, ref Offset);
                Values.Add(Value);
                if (Values.Count > 2)
                    Parameters[Name] = Value ?? DBNull.Value;
            }
            Batch((string)Values[0], Parameters);
        }

        /// <summary>
        /// Reads one parameter's TYPE_INFO and value
        /// </summary>
        private object ReadValue(byte[] Data, ref int Offset)
        {
            byte Type = Data[Offset++];
            if (Type == 0xE7 || Type == 0xA7)
            {
                // NVARCHAR, BIGVARCHAR: max length, collation, length, bytes
                int Length = BitConverter.ToUInt16(Data, Offset + 7);
                Offset += 9;
                if (Length == 0xFFFF)
                    return null;
                Offset += Length;
                return (Type == 0xE7 ? Encoding.Unicode : m_VarCharEncoding).GetString(Data, Offset - Length, Length);
            }
            // DECIMALN and NUMERICN carry precision and scale
            bool IsDecimal = Type == 0x6A || Type == 0x6C;
            byte Scale = IsDecimal ? Data[Offset + 2] : (byte)0;
            Offset += IsDecimal ? 3 : 1;
            int ValueLength = Data[Offset++];
            Offset += ValueLength;
            int Start = Offset - ValueLength;
            if (ValueLength == 0)
                return null;
            switch (Type)
            {
                case 0x26:
                    return ValueLength == 4 ? BitConverter.ToInt32(Data, Start) : BitConverter.ToInt64(Data, Start);
                case 0x68:
                    return Data[Start] != 0;
                case 0x6D:
                    return ValueLength == 8 ? BitConverter.ToDouble(Data, Start) : BitConverter.ToSingle(Data, Start);
                case 0x6F:
                    return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(Data, Start))
                        .AddTicks(BitConverter.ToUInt32(Data, Start + 4) * TimeSpan.TicksPerSecond / 300);
                case 0x6A:
                case 0x6C:
                    byte[] Magnitude = new byte[16];
                    Array.Copy(Data, Start + 1, Magnitude, 0, ValueLength - 1);
                    return new decimal(BitConverter.ToInt32(Magnitude, 0), BitConverter.ToInt32(Magnitude, 4),
                        BitConverter.ToInt32(Magnitude, 8), Data[Start] == 0, Scale);
                default:
                    throw new NotSupportedException("TDS type 0x" + Type.ToString("X2"));
            }
        }
        #endregion

        #region Batch
        /// <summary>
        /// Runs SQL text on SQLite and writes its result sets, its row count or its error
        /// </summary>
        private void Batch(string Sql, Dictionary<string, object> Parameters)
        {
            // FillSchema's SET options; under FMTONLY only the columns are sent
            bool FmtOnly = Regex.IsMatch(Sql, @"SET\s+FMTONLY\s+ON", RegexOptions.IgnoreCase);
            // Unlike SQL Server, which under FMTONLY only describes the result and runs nothing,
            // the statements here run in full, changes included, and only their rows are withheld.
            Sql = Regex.Replace(Sql, @"SET\s+(FMTONLY|NO_BROWSETABLE)\s+(ON|OFF)\s*;?", " ", RegexOptions.IgnoreCase);
            try
            {
                long Changes = raw.sqlite3_total_changes(m_Db.Handle);
                using (SqliteCommand Command = new SqliteCommand(Sql, m_Db))
                {
                    foreach (KeyValuePair<string, object> Parameter in Parameters)
                        Command.Parameters.AddWithValue(Parameter.Key, Parameter.Value);
                    using (SqliteDataReader Reader = Command.ExecuteReader())
                    {
                        do
                        {
                            if (Reader.FieldCount > 0)
                                ResultSet(Reader, FmtOnly);
                        } while (Reader.NextResult());
                    }
                }
                // One DONE carries the changes of all statements in the batch together; SQL Server
                // reports each statement's own count.
                Done(0x0010, 0, raw.sqlite3_total_changes(m_Db.Handle) - Changes);
            }
            catch (Exception Error)
            {
                // ERROR token, class 16, then DONE with the error bit
                string Server = "SqlServerStub";
                m_Writer.Write((byte)0xAA);
                m_Writer.Write((ushort)(4 + 1 + 1 + 2 + Error.Message.Length * 2 + 1 + Server.Length * 2 + 1 + 4));
                m_Writer.Write(50000);
                m_Writer.Write(new byte[] { 1, 16 });
                m_Writer.Write((ushort)Error.Message.Length);
                m_Writer.Write(Encoding.Unicode.GetBytes(Error.Message));
                m_Writer.Write(VarChar(Server));
                m_Writer.Write(VarChar(""));
                m_Writer.Write(1);
                Done(0x0002, 0, 0);
            }
        }
        #endregion

        #region ResultSet
        /// <summary>
        /// COLMETADATA, ROW tokens and DONE of the reader's current result set
        /// </summary>
        private void ResultSet(SqliteDataReader Reader, bool FmtOnly)
        {
            DataTable Schema = Reader.GetSchemaTable();
            List<object[]> Rows = new List<object[]>();
            while (Reader.Read())
            {
                object[] Row = new object[Reader.FieldCount];
                Reader.GetValues(Row);
                Rows.Add(Row);
            }

            // a column's TDS type from its declared SQLite type, an expression's from its first value
            int Count = Reader.FieldCount;
            byte[] Types = new byte[Count], Lengths = new byte[Count], Scales = new byte[Count];
            m_Writer.Write((byte)0x81);
            m_Writer.Write((ushort)Count);
            for (int i = 0; i < Count; i++)
            {
                string Declared = DeclaredType(Schema.Rows[i]);
                object First = Rows.Count > 0 ? Rows[0][i] : null;
                Match Size = Regex.Match(Declared, @"\((\d+)(?:\s*,\s*(\d+))?\)");
                // Types not matched below, VARCHAR and TEXT among them, are sent as NVARCHAR; SQL
                // Server sends each column as its own type.
                Types[i] = 0xE7;
                if (Declared.StartsWith("BIGINT") || (Declared == "" && First is long))
                {
                    Types[i] = 0x26;
                    Lengths[i] = 8;
                }
                else if (Declared.Contains("INT"))
                {
                    Types[i] = 0x26;
                    Lengths[i] = 4;
                }
                else if (Declared.StartsWith("BIT"))
                {
                    Types[i] = 0x68;
                    Lengths[i] = 1;
                }
                else if (Declared.StartsWith("FLOAT") || Declared.StartsWith("REAL") || (Declared == "" && First is double))
                {
                    Types[i] = 0x6D;
                    Lengths[i] = 8;
                }
                else if (Declared.StartsWith("DATE"))
                {
                    // Any type starting with DATE, such as DATE or DATETIME2, is sent as the
                    // 8-byte DATETIME, unlike SQL Server, which keeps DATE and DATETIME2 as their
                    // own types.
                    Types[i] = 0x6F;
                    Lengths[i] = 8;
                }
                else if (Declared.StartsWith("DECIMAL"))
                {
                    Types[i] = 0x6A;
                    Lengths[i] = 17;
                    Scales[i] = byte.Parse(Size.Groups[2].Success ? Size.Groups[2].Value : "0");
                }
                m_Writer.Write(0);
                m_Writer.Write((ushort)0x0009);
                m_Writer.Write(Types[i]);
                if (Types[i] == 0xE7)
                {
                    m_Writer.Write((ushort)(Size.Success ? int.Parse(Size.Groups[1].Value) * 2 : 8000));
                    m_Writer.Write(m_Collation);
                }
                else
                    m_Writer.Write(Lengths[i]);
                if (Types[i] == 0x6A)
                    m_Writer.Write(new byte[] { 38, Scales[i] });
                m_Writer.Write(VarChar(Reader.GetName(i)));
            }

            if (!FmtOnly)
            {
                foreach (object[] Row in Rows)
                {
                    m_Writer.Write((byte)0xD1);
                    for (int i = 0; i < Count; i++)
                        WriteValue(Row[i], Types[i], Lengths[i], Scales[i]);
                }
            }
            Done(0x0011, 0xC1, FmtOnly ? 0 : Rows.Count);
        }

        /// <summary>
        /// The column's declared type in full, upper case, "" for an expression
        /// </summary>
        private string DeclaredType(DataRow Column)
        {
            if (Column["BaseTableName"] is not string Table || Column["BaseColumnName"] is not string Name)
                return "";
            using (SqliteCommand Command = new SqliteCommand("SELECT type FROM pragma_table_info(@Table) WHERE name = @Name", m_Db))
            {
                Command.Parameters.AddWithValue("@Table", Table);
                Command.Parameters.AddWithValue("@Name", Name);
                return Convert.ToString(Command.ExecuteScalar()).ToUpperInvariant();
            }
        }

        /// <summary>
        /// One value of a ROW token
        /// </summary>
        private void WriteValue(object Value, byte Type, byte Length, byte Scale)
        {
            if (Value is DBNull)
            {
                if (Type == 0xE7)
                    m_Writer.Write((ushort)0xFFFF);
                else
                    m_Writer.Write((byte)0);
                return;
            }
            if (Type != 0xE7)
                m_Writer.Write(Length);
            switch (Type)
            {
                case 0x26:
                    if (Length == 4)
                        m_Writer.Write(Convert.ToInt32(Value));
                    else
                        m_Writer.Write(Convert.ToInt64(Value));
                    break;
                case 0x68:
                    m_Writer.Write(Convert.ToBoolean(Value));
                    break;
                case 0x6D:
                    m_Writer.Write(Convert.ToDouble(Value, CultureInfo.InvariantCulture));
                    break;
                case 0x6F:
                    DateTime Time = Convert.ToDateTime(Value, CultureInfo.InvariantCulture);
                    m_Writer.Write((Time.Date - new DateTime(1900, 1, 1)).Days);
                    m_Writer.Write((uint)Math.Round(Time.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond));
                    break;
                case 0x6A:
                    decimal Number = Math.Round(Convert.ToDecimal(Value, CultureInfo.InvariantCulture), Scale);
                    byte[] Magnitude = new byte[16];
                    byte[] Digits = new BigInteger(Math.Abs(Number) * (decimal)BigInteger.Pow(10, Scale)).ToByteArray();
                    Array.Copy(Digits, Magnitude, Math.Min(Digits.Length, 16));
                    m_Writer.Write((byte)(Number < 0 ? 0 : 1));
                    m_Writer.Write(Magnitude);
                    break;
                default:
                    byte[] Text = Encoding.Unicode.GetBytes(Convert.ToString(Value, CultureInfo.InvariantCulture));
                    m_Writer.Write((ushort)Text.Length);
                    m_Writer.Write(Text);
                    break;
            }
        }
        #endregion

        #region Tokens
        /// <summary>
        /// ENVCHANGE token; the values carry their own length
        /// </summary>
        private void EnvChange(byte Type, byte[] NewValue, byte[] OldValue)
        {
            m_Writer.Write((byte)0xE3);
            m_Writer.Write((ushort)(1 + NewValue.Length + OldValue.Length));
            m_Writer.Write(Type);
            m_Writer.Write(NewValue);
            m_Writer.Write(OldValue);
        }

        /// <summary>
        /// DONE token
        /// </summary>
        private void Done(ushort Status, ushort CurCmd, long RowCount)
        {
            m_Writer.Write((byte)0xFD);
            m_Writer.Write(Status);
            m_Writer.Write(CurCmd);
            m_Writer.Write(RowCount);
        }

        /// <summary>
        /// B_VARCHAR: a character count, then UCS-2
        /// </summary>
        private static byte[] VarChar(string Text)
        {
            byte[] Result = VarByte(Encoding.Unicode.GetBytes(Text));
            Result[0] = (byte)Text.Length;
            return Result;
        }

        /// <summary>
        /// B_VARBYTE: a byte count, then the bytes
        /// </summary>
        private static byte[] VarByte(byte[] Bytes)
        {
            byte[] Result = new byte[Bytes.Length + 1];
            Result[0] = (byte)Bytes.Length;
            Bytes.CopyTo(Result, 1);
            return Result;
        }
        #endregion
    }
}
