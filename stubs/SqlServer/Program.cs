// Stand-in for SQL Server: a TDS listener on 127.0.0.1 serving the service's procedures from a SQLite file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    /// <summary>
    /// A parameter or column type as TDS describes it (TYPE_INFO); only the types the service's
    /// client sends. Size is the byte length, MAX marks the PLP (max) form.
    /// </summary>
    class TdsType
    {
        public const byte INTN = 0x26;
        public const byte BIGVARBIN = 0xA5;
        public const byte BIGCHAR = 0xAF;
        public const byte NVARCHAR = 0xE7;
        public const int MAX = 0xFFFF;

        /// <summary>
        /// Latin1_General_CI_AS, sent to the client as the database collation.
        /// </summary>
        public static readonly byte[] DefaultCollation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly Encoding FLatin1 = Encoding.GetEncoding(28591);

        public byte Code;
        public int Size;
        public byte[] Collation = DefaultCollation;

        public TdsType(byte ACode, int ASize)
        {
            Code = ACode;
            Size = ASize;
        }

        private bool HasCollation
        {
            get { return Code == BIGCHAR || Code == NVARCHAR; }
        }

        private bool IsPlp
        {
            get { return Code != INTN && Size == MAX; }
        }

        /// <summary>
        /// Maps a declared SQLite column type to the result column type: INT and BIGINT to int and
        /// bigint, VARBINARY to varbinary(max), anything else to nvarchar(max).
        /// </summary>
        public static TdsType ForDeclared(string ADeclaredType)
        {
            string lType = (ADeclaredType ?? "").ToUpperInvariant();
            int lParenthesis = lType.IndexOf('(');
            if (lParenthesis >= 0)
            {
                lType = lType.Substring(0, lParenthesis);
            }
            switch (lType.Trim())
            {
                case "INT": return new TdsType(INTN, 4);
                case "BIGINT": return new TdsType(INTN, 8);
                case "VARBINARY": return new TdsType(BIGVARBIN, MAX);
                default: return new TdsType(NVARCHAR, MAX);
            }
        }

        public static TdsType Read(BinaryReader AIn)
        {
            byte lCode = AIn.ReadByte();
            switch (lCode)
            {
                case INTN:
                    return new TdsType(lCode, AIn.ReadByte());
                case BIGVARBIN:
                case BIGCHAR:
                case NVARCHAR:
                    TdsType lType = new TdsType(lCode, AIn.ReadUInt16());
                    if (lType.HasCollation)
                    {
                        lType.Collation = AIn.ReadBytes(5);
                    }
                    return lType;
                default:
                    throw new NotSupportedException("Parameter type 0x" + lCode.ToString("X2") + " is not supported by the SQL Server stand-in.");
            }
        }

        public void Write(BinaryWriter AOut)
        {
            AOut.Write(Code);
            if (Code == INTN)
            {
                AOut.Write((byte)Size);
                return;
            }
            AOut.Write((ushort)Size);
            if (HasCollation)
            {
                AOut.Write(Collation);
            }
        }

        /// <summary>
        /// Reads a value of this type: null, long, byte[] or string.
        /// </summary>
        public object ReadValue(BinaryReader AIn)
        {
            if (Code == INTN)
            {
                switch (AIn.ReadByte())
                {
                    case 0: return null;
                    case 1: return (long)AIn.ReadByte();
                    case 2: return (long)AIn.ReadInt16();
                    case 4: return (long)AIn.ReadInt32();
                    default: return AIn.ReadInt64();
                }
            }
            byte[] lBytes;
            if (IsPlp)
            {
                if (AIn.ReadUInt64() == ulong.MaxValue)
                {
                    return null;
                }
                MemoryStream lChunks = new MemoryStream();
                uint lChunkLength;
                while ((lChunkLength = AIn.ReadUInt32()) != 0)
                {
                    byte[] lChunk = AIn.ReadBytes((int)lChunkLength);
                    lChunks.Write(lChunk, 0, lChunk.Length);
                }
                lBytes = lChunks.ToArray();
            }
            else
            {
                ushort lLength = AIn.ReadUInt16();
                if (lLength == 0xFFFF)
                {
                    return null;
                }
                lBytes = AIn.ReadBytes(lLength);
            }
            if (Code == BIGVARBIN)
            {
                return lBytes;
            }
            return (Code == NVARCHAR ? Encoding.Unicode : FLatin1).GetString(lBytes);
        }

        /// <summary>
        /// Writes AValue (null or DBNull for NULL) in this type, converting as needed.
        /// </summary>
        public void WriteValue(BinaryWriter AOut, object AValue)
        {
            if (AValue == DBNull.Value)
            {
                AValue = null;
            }
            if (Code == INTN)
            {
                AOut.Write((byte)(AValue == null ? 0 : Size));
                if (AValue != null)
                {
                    // Little-endian, so the first Size bytes of the long are the value.
                    AOut.Write(BitConverter.GetBytes(Convert.ToInt64(AValue, CultureInfo.InvariantCulture)), 0, Size);
                }
                return;
            }
            byte[] lBytes = AValue == null ? null : ToBytes(AValue);
            if (IsPlp)
            {
                AOut.Write(lBytes == null ? ulong.MaxValue : (ulong)lBytes.Length);
                if (lBytes != null)
                {
                    if (lBytes.Length > 0)
                    {
                        AOut.Write((uint)lBytes.Length);
                        AOut.Write(lBytes);
                    }
                    AOut.Write((uint)0);
                }
                return;
            }
            AOut.Write((ushort)(lBytes == null ? 0xFFFF : lBytes.Length));
            if (lBytes != null)
            {
                AOut.Write(lBytes);
            }
        }

        /// <summary>
        /// The value's bytes in this type; char is padded with spaces and other sized types are
        /// cut to their size.
        /// </summary>
        private byte[] ToBytes(object AValue)
        {
            byte[] lBytes;
            if (Code == BIGVARBIN)
            {
                lBytes = AValue as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(AValue, CultureInfo.InvariantCulture));
            }
            else
            {
                string lText = AValue is byte[] ? Encoding.UTF8.GetString((byte[])AValue) : Convert.ToString(AValue, CultureInfo.InvariantCulture);
                lBytes = (Code == NVARCHAR ? Encoding.Unicode : FLatin1).GetBytes(lText);
            }
            if (!IsPlp && (lBytes.Length > Size || Code == BIGCHAR))
            {
                int lLength = lBytes.Length;
                Array.Resize(ref lBytes, Size);
                for (int i = lLength; i < Size; i++)
                {
                    lBytes[i] = (byte)' ';
                }
            }
            return lBytes;
        }
    }

    /// <summary>
    /// One RPC parameter; Value is null, long, byte[] or string, and is replaced for output
    /// parameters by what the procedure sets.
    /// </summary>
    class TdsParameter
    {
        public string Name;
        public bool Output;
        public TdsType Type;
        public object Value;
    }

    class Program
    {
        private const byte PACKET_RPC = 0x03;
        private const byte PACKET_REPLY = 0x04;
        private const byte PACKET_ATTENTION = 0x06;
        private const byte PACKET_LOGIN7 = 0x10;
        private const byte PACKET_PRELOGIN = 0x12;

        private const byte TOKEN_RETURNSTATUS = 0x79;
        private const byte TOKEN_COLMETADATA = 0x81;
        private const byte TOKEN_ERROR = 0xAA;
        private const byte TOKEN_RETURNVALUE = 0xAC;
        private const byte TOKEN_LOGINACK = 0xAD;
        private const byte TOKEN_ROW = 0xD1;
        private const byte TOKEN_ENVCHANGE = 0xE3;
        private const byte TOKEN_DONE = 0xFD;
        private const byte TOKEN_DONEPROC = 0xFE;
        private const byte TOKEN_DONEINPROC = 0xFF;

        private const ushort DONE_MORE = 0x01;
        private const ushort DONE_ERROR = 0x02;
        private const ushort DONE_COUNT = 0x10;
        private const ushort DONE_ATTN = 0x20;

        /// <summary>
        /// SQL Server 2019 (15.0.2000), reported in PRELOGIN and LOGINACK.
        /// </summary>
        private static readonly byte[] FServerVersion = { 15, 0, 0x07, 0xD0 };

        static int Main(string[] AArgs)
        {
            if (AArgs.Length != 2)
            {
                Console.Error.WriteLine("usage: mono SqlServer.exe PORT DBFILE");
                return 2;
            }
            Procedures.Open(Path.GetFullPath(AArgs[1]));
            TcpListener lListener = new TcpListener(IPAddress.Loopback, int.Parse(AArgs[0]));
            lListener.Start();
            // Port 0 picks a free port; the line gives the one in use.
            Console.WriteLine("listening on 127.0.0.1:" + ((IPEndPoint)lListener.LocalEndpoint).Port);
            Console.Out.Flush();
            while (true)
            {
                TcpClient lClient = lListener.AcceptTcpClient();
                Thread lThread = new Thread(() => Serve(lClient));
                lThread.IsBackground = true;
                lThread.Start();
            }
        }

        /// <summary>
        /// Answers one connection's requests until the client closes it.
        /// </summary>
        private static void Serve(TcpClient AClient)
        {
            int lPacketSize = 4096;
            try
            {
                using (AClient)
                {
                    NetworkStream lStream = AClient.GetStream();
                    byte lType;
                    byte[] lRequest;
                    while ((lRequest = ReadMessage(lStream, out lType)) != null)
                    {
                        MemoryStream lReply = new MemoryStream();
                        BinaryWriter lOut = new BinaryWriter(lReply, Encoding.Unicode);
                        int lNextPacketSize = lPacketSize;
                        switch (lType)
                        {
                            case PACKET_PRELOGIN:
                                WritePreloginReply(lOut);
                                break;
                            case PACKET_LOGIN7:
                                lNextPacketSize = Login(lRequest, lOut);
                                break;
                            case PACKET_RPC:
                                Rpc(lRequest, lOut);
                                break;
                            case PACKET_ATTENTION:
                                WriteDone(lOut, TOKEN_DONE, DONE_ATTN, 0);
                                break;
                            default:
                                // A SQL batch, which SQL Server executes, gets this error and no
                                // result here. So does the transaction manager request that
                                // SqlConnection.BeginTransaction sends.
                                WriteError(lOut, 50000, "The SQL Server stand-in only runs stored procedures sent as RPC.", "");
                                WriteDone(lOut, TOKEN_DONE, DONE_ERROR, 0);
                                break;
                        }
                        WriteMessage(lStream, lReply.ToArray(), lPacketSize);
                        lPacketSize = lNextPacketSize;
                    }
                }
            }
            catch (IOException)
            {
                // The client went away.
            }
            catch (Exception vException)
            {
                Console.Error.WriteLine(vException);
            }
        }

        /// <summary>
        /// Reads packets up to the end-of-message one and returns their data; null when the client
        /// closed. The reset-connection status bits of pooled connections are ignored.
        /// </summary>
        private static byte[] ReadMessage(Stream AStream, out byte AType)
        {
            MemoryStream lMessage = new MemoryStream();
            byte[] lHeader = new byte[8];
            AType = 0;
            do
            {
                if (!ReadFully(AStream, lHeader))
                {
                    return null;
                }
                AType = lHeader[0];
                byte[] lData = new byte[((lHeader[2] << 8) | lHeader[3]) - 8];
                if (!ReadFully(AStream, lData))
                {
                    return null;
                }
                lMessage.Write(lData, 0, lData.Length);
            }
            while ((lHeader[1] & 0x01) == 0);
            return lMessage.ToArray();
        }

        private static bool ReadFully(Stream AStream, byte[] ABuffer)
        {
            int lRead = 0;
            while (lRead < ABuffer.Length)
            {
                int lCount = AStream.Read(ABuffer, lRead, ABuffer.Length - lRead);
                if (lCount <= 0)
                {
                    return false;
                }
                lRead += lCount;
            }
            return true;
        }

        /// <summary>
        /// Sends AData as a tabular result message, split into packets of APacketSize bytes.
        /// </summary>
        private static void WriteMessage(Stream AStream, byte[] AData, int APacketSize)
        {
            MemoryStream lPackets = new MemoryStream();
            int lOffset = 0;
            byte lPacketId = 1;
            do
            {
                int lLength = Math.Min(APacketSize - 8, AData.Length - lOffset);
                bool lLast = lOffset + lLength == AData.Length;
                // The SPID bytes of the header stay 0 here, while SQL Server puts the session's
                // process id in them.
                byte[] lHeader = { PACKET_REPLY, (byte)(lLast ? 1 : 0), (byte)((lLength + 8) >> 8), (byte)(lLength + 8), 0, 0, lPacketId++, 0 };
                lPackets.Write(lHeader, 0, lHeader.Length);
                lPackets.Write(AData, lOffset, lLength);
                lOffset += lLength;
            }
            while (lOffset < AData.Length);
            lPackets.WriteTo(AStream);
        }

        /// <summary>
        /// PRELOGIN answer: VERSION, ENCRYPTION (not supported, so no TLS), INSTOPT (0) and MARS
        /// (off).
        /// </summary>
        private static void WritePreloginReply(BinaryWriter AOut)
        {
            byte[] lTokens = { 0x00, 0x01, 0x02, 0x04 };
            byte[][] lValues = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[] { 0 } };
            int lOffset = lTokens.Length * 5 + 1;
            for (int i = 0; i < lTokens.Length; i++)
            {
                AOut.Write(new byte[] { lTokens[i], (byte)(lOffset >> 8), (byte)lOffset, 0, (byte)lValues[i].Length });
                lOffset += lValues[i].Length;
            }
            AOut.Write((byte)0xFF);
            foreach (byte[] lValue in lValues)
            {
                AOut.Write(lValue);
            }
        }

        /// <summary>
        /// Accepts any LOGIN7 and answers with the database, collation and packet size changes, a
        /// TDS 7.4 LOGINACK and DONE. Returns the packet size for the following messages.
        /// </summary>
        private static int Login(byte[] ARequest, BinaryWriter AOut)
        {
            int lPacketSize = BitConverter.ToInt32(ARequest, 8);
            lPacketSize = lPacketSize == 0 ? 8000 : Math.Max(512, Math.Min(32767, lPacketSize));
            // Any database name is accepted and reported as the new current database, where SQL
            // Server refuses one that does not exist. The login name and password are never read,
            // so every login succeeds.
            string lDatabase = Encoding.Unicode.GetString(ARequest, BitConverter.ToUInt16(ARequest, 68), BitConverter.ToUInt16(ARequest, 70) * 2);
            if (lDatabase == "")
            {
                lDatabase = "master";
            }
            WriteToken(AOut, TOKEN_ENVCHANGE, lEnv =>
            {
                lEnv.Write((byte)1);
                WriteBVarChar(lEnv, lDatabase);
                WriteBVarChar(lEnv, "master");
            });
            WriteToken(AOut, TOKEN_ENVCHANGE, lEnv =>
            {
                lEnv.Write((byte)7);
                lEnv.Write((byte)TdsType.DefaultCollation.Length);
                lEnv.Write(TdsType.DefaultCollation);
                lEnv.Write((byte)0);
            });
            WriteToken(AOut, TOKEN_LOGINACK, lAck =>
            {
                lAck.Write((byte)1);
                // TDS 7.4 is acknowledged whatever version the client asked for, whereas SQL
                // Server answers with the lower of the client's version and its own.
                lAck.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                WriteBVarChar(lAck, "Microsoft SQL Server");
                lAck.Write(FServerVersion);
            });
            WriteToken(AOut, TOKEN_ENVCHANGE, lEnv =>
            {
                lEnv.Write((byte)4);
                WriteBVarChar(lEnv, lPacketSize.ToString(CultureInfo.InvariantCulture));
                WriteBVarChar(lEnv, "4096");
            });
            WriteDone(AOut, TOKEN_DONE, 0, 0);
            return lPacketSize;
        }

        /// <summary>
        /// Runs the one stored procedure an RPC request names and writes its result sets, return
        /// status, output parameters and DONEPROC; failures become an ERROR token.
        /// </summary>
        private static void Rpc(byte[] ARequest, BinaryWriter AOut)
        {
            string lName = "";
            List<ResultSet> lResults;
            List<TdsParameter> lParameters = new List<TdsParameter>();
            try
            {
                BinaryReader lIn = new BinaryReader(new MemoryStream(ARequest), Encoding.Unicode);
                // ALL_HEADERS: its total length includes the length field itself.
                lIn.BaseStream.Position = lIn.ReadUInt32();
                ushort lNameLength = lIn.ReadUInt16();
                if (lNameLength == 0xFFFF)
                {
                    // A procedure sent by number, as SqlClient does for system procedures such as
                    // sp_executesql, becomes "#" plus the number. Exists never finds that name, so
                    // the request fails with error 2812, whereas SQL Server runs those system
                    // procedures.
                    lName = "#" + lIn.ReadUInt16();
                }
                else
                {
                    lName = Encoding.Unicode.GetString(lIn.ReadBytes(lNameLength * 2));
                }
                lIn.ReadUInt16(); // option flags
                // Reading stops at the byte that separates batched RPCs. A request carrying
                // several RPCs runs only its first here, whereas SQL Server runs each in turn.
                while (lIn.BaseStream.Position < ARequest.Length && ARequest[lIn.BaseStream.Position] != 0x80 && ARequest[lIn.BaseStream.Position] != 0xFF)
                {
                    TdsParameter lParameter = new TdsParameter();
                    lParameter.Name = Encoding.Unicode.GetString(lIn.ReadBytes(lIn.ReadByte() * 2));
                    lParameter.Output = (lIn.ReadByte() & 0x01) != 0;
                    lParameter.Type = TdsType.Read(lIn);
                    lParameter.Value = lParameter.Type.ReadValue(lIn);
                    lParameters.Add(lParameter);
                }
                if (!Procedures.Exists(lName))
                {
                    WriteError(AOut, 2812, "Could not find stored procedure '" + lName + "'.", "");
                    WriteDone(AOut, TOKEN_DONEPROC, DONE_ERROR, 0);
                    return;
                }
                lResults = Procedures.Run(lName, lParameters);
            }
            catch (Exception vException)
            {
                // Every failure, a SQLite constraint violation or an unsupported parameter type
                // included, is reported as error 50000 with the exception text. SQL Server gives
                // each kind of error its own number.
                WriteError(AOut, 50000, vException.Message, lName);
                WriteDone(AOut, TOKEN_DONEPROC, DONE_ERROR, 0);
                return;
            }

            foreach (ResultSet lResult in lResults)
            {
                AOut.Write(TOKEN_COLMETADATA);
                AOut.Write((ushort)lResult.Names.Count);
                for (int i = 0; i < lResult.Names.Count; i++)
                {
                    AOut.Write((uint)0); // user type
                    // Every column is flagged nullable here, whereas SQL Server sends each
                    // column's actual nullability.
                    AOut.Write((ushort)0x0001); // nullable
                    lResult.Types[i].Write(AOut);
                    WriteBVarChar(AOut, lResult.Names[i]);
                }
                foreach (object[] lRow in lResult.Rows)
                {
                    AOut.Write(TOKEN_ROW);
                    for (int i = 0; i < lRow.Length; i++)
                    {
                        lResult.Types[i].WriteValue(AOut, lRow[i]);
                    }
                }
                WriteDone(AOut, TOKEN_DONEINPROC, DONE_MORE | DONE_COUNT, lResult.Rows.Count);
            }
            AOut.Write(TOKEN_RETURNSTATUS);
            AOut.Write(0);
            for (int i = 0; i < lParameters.Count; i++)
            {
                if (!lParameters[i].Output)
                {
                    continue;
                }
                AOut.Write(TOKEN_RETURNVALUE);
                AOut.Write((ushort)i);
                WriteBVarChar(AOut, lParameters[i].Name);
                AOut.Write((byte)0x01); // output parameter
                AOut.Write((uint)0); // user type
                AOut.Write((ushort)0x0001); // nullable
                lParameters[i].Type.Write(AOut);
                lParameters[i].Type.WriteValue(AOut, lParameters[i].Value);
            }
            WriteDone(AOut, TOKEN_DONEPROC, 0, 0);
        }

        /// <summary>
        /// Writes a token whose body is preceded by its USHORT length.
        /// </summary>
        private static void WriteToken(BinaryWriter AOut, byte AToken, Action<BinaryWriter> ABody)
        {
            MemoryStream lBody = new MemoryStream();
            ABody(new BinaryWriter(lBody, Encoding.Unicode));
            AOut.Write(AToken);
            AOut.Write((ushort)lBody.Length);
            lBody.WriteTo(AOut.BaseStream);
        }

        private static void WriteBVarChar(BinaryWriter AOut, string AText)
        {
            AOut.Write((byte)AText.Length);
            AOut.Write(Encoding.Unicode.GetBytes(AText));
        }

        private static void WriteError(BinaryWriter AOut, int ANumber, string AMessage, string AProcedure)
        {
            WriteToken(AOut, TOKEN_ERROR, lError =>
            {
                lError.Write(ANumber);
                lError.Write((byte)1); // state
                lError.Write((byte)16); // class: a user error, raised as SqlException
                lError.Write((ushort)AMessage.Length);
                lError.Write(Encoding.Unicode.GetBytes(AMessage));
                WriteBVarChar(lError, "SqlServerStandIn");
                WriteBVarChar(lError, AProcedure);
                lError.Write(1); // line number
            });
        }

        private static void WriteDone(BinaryWriter AOut, byte AToken, ushort AStatus, long ARowCount)
        {
            AOut.Write(AToken);
            AOut.Write(AStatus);
            AOut.Write((ushort)(AToken == TOKEN_DONEINPROC ? 0xC1 : 0)); // current command: SELECT
            AOut.Write(ARowCount);
        }
    }
}
