// Stand-in for SQL Server: the TDS side. Packets, pre-login (encryption not supported), LOGIN7,
// and the tokens of a reply (login acknowledgement, environment changes, errors, result sets of
// nvarchar columns, done), as System.Data.SqlClient reads them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// The TDS messages the stand-in reads and sends.
    /// </summary>
    internal static class Tds
    {
        internal const byte SqlBatch = 0x01;
        internal const byte Reply = 0x04;
        internal const byte Login7 = 0x10;
        internal const byte PreLogin = 0x12;

        private const int PacketSize = 4096;
        private static readonly byte[] m_collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        /// <summary>
        /// One whole client message (its packets up to end-of-message); null when the client is gone.
        /// </summary>
        internal static byte[] Read(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            while (true)
            {
                if (!Fill(stream, header))
                {
                    return null;
                }
                type = header[0];
                byte[] payload = new byte[((header[2] << 8) | header[3]) - 8];
                if (!Fill(stream, payload))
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

        private static bool Fill(Stream stream, byte[] buffer)
        {
            int done = 0;
            while (done < buffer.Length)
            {
                int read = stream.Read(buffer, done, buffer.Length - done);
                if (read <= 0)
                {
                    return false;
                }
                done += read;
            }
            return true;
        }

        /// <summary>
        /// Sends a reply in packets no larger than the smallest size a client asks for.
        /// </summary>
        internal static void Send(Stream stream, byte type, byte[] payload)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int size = Math.Min(PacketSize - 8, payload.Length - offset);
                bool last = offset + size == payload.Length;
                byte[] packet = new byte[size + 8];
                packet[0] = type;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((size + 8) >> 8);
                packet[3] = (byte)(size + 8);
                // Bytes 4 and 5 hold the SPID, and they stay zero in this stub, whereas SQL Server
                // writes the session's process id there in each reply packet.
                packet[6] = packetId++;
                Buffer.BlockCopy(payload, offset, packet, 8, size);
                stream.Write(packet, 0, packet.Length);
                offset += size;
            }
            while (offset < payload.Length);
            stream.Flush();
        }

        /// <summary>
        /// Pre-login answer: the server's version, encryption not supported, no instance, no MARS.
        /// </summary>
        internal static byte[] PreLoginReply(byte[] version)
        {
            byte[][] options = { new byte[] { version[0], version[1], version[2], version[3], 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            TokenWriter w = new TokenWriter();
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                w.Byte((byte)i);
                w.Byte((byte)(offset >> 8));
                w.Byte((byte)offset);
                w.Byte(0);
                w.Byte((byte)options[i].Length);
                offset += options[i].Length;
            }
            w.Byte(0xFF);
            foreach (byte[] option in options)
            {
                w.Bytes(option);
            }
            return w.ToArray();
        }

        /// <summary>
        /// The user name and password of a LOGIN7 message; the password is unscrambled as TDS
        /// scrambles it (nibbles swapped, then XOR 0xA5).
        /// </summary>
        internal static void ReadLogin(byte[] login, out string user, out string password)
        {
            user = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 40), BitConverter.ToUInt16(login, 42) * 2);
            int passwordOffset = BitConverter.ToUInt16(login, 44);
            byte[] scrambled = new byte[BitConverter.ToUInt16(login, 46) * 2];
            for (int i = 0; i < scrambled.Length; i++)
            {
                byte b = (byte)(login[passwordOffset + i] ^ 0xA5);
                scrambled[i] = (byte)((b << 4) | (b >> 4));
            }
            password = Encoding.Unicode.GetString(scrambled);
        }

        /// <summary>
        /// The text of a SQL batch, after its ALL_HEADERS.
        /// </summary>
        internal static string BatchText(byte[] batch)
        {
            int headers = batch.Length >= 4 ? BitConverter.ToInt32(batch, 0) : 0;
            if (headers < 4 || headers > batch.Length)
            {
                headers = 0;
            }
            return Encoding.Unicode.GetString(batch, headers, batch.Length - headers);
        }

        /// <summary>
        /// The login acknowledgement with the server's version.
        /// </summary>
        internal static byte[] LoginAck(byte[] version)
        {
            TokenWriter w = new TokenWriter();
            // The current database is always reported as master here, whatever database the LOGIN7
            // names, whereas SQL Server switches the session to the database the client asked for.
            w.EnvChange(1, "master", "master");
            w.Byte(0xE3);
            w.UShort(8);
            w.Byte(7);
            w.Byte(5);
            w.Bytes(m_collation);
            w.Byte(0);
            // The packet size is always 4096 here, whatever size the LOGIN7 requests, whereas SQL
            // Server grants the client's requested size within its own limits.
            w.EnvChange(4, "4096", "4096");
            string program = "Microsoft SQL Server";
            w.Byte(0xAD);
            w.UShort((ushort)(10 + program.Length * 2));
            w.Byte(1);
            w.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            w.BVarChar(program);
            w.Bytes(version);
            w.Done(0, 0);
            return w.ToArray();
        }

        /// <summary>
        /// The tokens of one reply, in order.
        /// </summary>
        internal class TokenWriter
        {
            private readonly MemoryStream m_stream = new MemoryStream();

            internal void Byte(byte value)
            {
                m_stream.WriteByte(value);
            }

            internal void Bytes(byte[] value)
            {
                m_stream.Write(value, 0, value.Length);
            }

            internal void UShort(ushort value)
            {
                Bytes(BitConverter.GetBytes(value));
            }

            internal void BVarChar(string value)
            {
                Byte((byte)value.Length);
                Bytes(Encoding.Unicode.GetBytes(value));
            }

            internal void EnvChange(byte type, string newValue, string oldValue)
            {
                Byte(0xE3);
                UShort((ushort)(3 + (newValue.Length + oldValue.Length) * 2));
                Byte(type);
                BVarChar(newValue);
                BVarChar(oldValue);
            }

            /// <summary>
            /// DONE: status bits 0x01 more, 0x02 error, 0x10 count given.
            /// </summary>
            internal void Done(ushort status, long rowCount)
            {
                Byte(0xFD);
                UShort(status);
                UShort(0xC1);
                Bytes(BitConverter.GetBytes(rowCount));
            }

            internal void Error(int number, byte severity, string message)
            {
                string server = "SQLSTANDIN";
                Byte(0xAA);
                UShort((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4));
                Bytes(BitConverter.GetBytes(number));
                // The state here is always 1, and so is the line number written last, whereas SQL
                // Server reports the actual state and the line of the statement that raised the
                // error.
                Byte(1);
                Byte(severity);
                UShort((ushort)message.Length);
                Bytes(Encoding.Unicode.GetBytes(message));
                BVarChar(server);
                BVarChar("");
                Bytes(BitConverter.GetBytes(1));
            }

            /// <summary>
            /// A result set of nullable nvarchar(4000) columns, then its DONE.
            /// </summary>
            internal void ResultSet(string[] columns, IEnumerable<string[]> rows, bool more)
            {
                Byte(0x81);
                UShort((ushort)columns.Length);
                foreach (string column in columns)
                {
                    Bytes(new byte[] { 0, 0, 0, 0, 0x01, 0x00, 0xE7, 0x40, 0x1F });
                    Bytes(m_collation);
                    BVarChar(column);
                }
                long count = 0;
                foreach (string[] row in rows)
                {
                    Byte(0xD1);
                    foreach (string value in row)
                    {
                        if (value == null)
                        {
                            UShort(0xFFFF);
                        }
                        else
                        {
                            UShort((ushort)(value.Length * 2));
                            Bytes(Encoding.Unicode.GetBytes(value));
                        }
                    }
                    count++;
                }
                Done((ushort)(0x10 | (more ? 0x01 : 0)), count);
            }

            internal byte[] ToArray()
            {
                return m_stream.ToArray();
            }
        }
    }
}
