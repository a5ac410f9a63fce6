// Stand-in for SQL Server, not the real product: a TCP server speaking the part of TDS that
// System.Data.SqlClient uses to log in and run a query (../shared/tds-notes.md). Database X is the
// script FOLDER/X.sql, run into a new in-memory SQLite database for each connection; every query
// goes to that database and its result comes back as NVARCHAR columns.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlStub
{
    public class SqlServer
    {
        private const byte prelogin = 0x12, login7 = 0x10, sql_batch = 0x01, reply = 0x04;
        private readonly string folder;
        private readonly TcpListener listener;

        public SqlServer(string folder, int port)
        {
            this.folder = folder;
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start()
        {
            listener.Start();
            Thread thread = new Thread(accept);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                Thread thread = new Thread(() => serve(client));
                thread.IsBackground = true;
                thread.Start();
            }
        }

        /* One connection: each message is answered in turn until the client goes */
        private void serve(TcpClient client)
        {
            SqliteConnection database = null;
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    byte type;
                    byte[] message;
                    while ((message = read_message(stream, out type)) != null)
                    {
                        MemoryStream answer = new MemoryStream();
                        if (type == prelogin)
                        {
                            write_prelogin(answer);
                        }
                        else if (type == login7)
                        {
                            database = login(message, answer);
                        }
                        else if (type == sql_batch && database != null)
                        {
                            run_batch(database, message, answer);
                        }
                        else
                        {
                            write_error(answer, 4002, "The message type " + type + " is not served here.");
                        }
                        write_message(stream, answer.ToArray());
                    }
                }
            }
            catch (Exception)
            {
                // A client that goes away or sends what is not TDS ends its connection only.
            }
            finally
            {
                if (database != null)
                {
                    database.Dispose();
                }
            }
        }

        /* A message's data, joined from its packets; null when the client has closed */
        private static byte[] read_message(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            while (true)
            {
                if (!read_exactly(stream, header, 8))
                {
                    return null;
                }
                type = header[0];
                int length = (header[2] << 8) | header[3];
                byte[] data = new byte[length - 8];
                if (!read_exactly(stream, data, data.Length))
                {
                    return null;
                }
                message.Write(data, 0, data.Length);
                if ((header[1] & 0x01) != 0)
                {
                    return message.ToArray();
                }
            }
        }

        private static bool read_exactly(Stream stream, byte[] buffer, int count)
        {
            int done = 0;
            while (done < count)
            {
                int read = stream.Read(buffer, done, count - done);
                if (read == 0)
                {
                    return false;
                }
                done += read;
            }
            return true;
        }

        /* Sends data as reply packets of at most 4096 bytes, the last one marked */
        private static void write_message(Stream stream, byte[] data)
        {
            int offset = 0;
            byte packet_id = 1;
            do
            {
                int size = Math.Min(4096 - 8, data.Length - offset);
                bool last = offset + size == data.Length;
                byte[] header = { reply, (byte)(last ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, packet_id++, 0 };
                stream.Write(header, 0, 8);
                stream.Write(data, offset, size);
                offset += size;
            } while (offset < data.Length);
            stream.Flush();
        }

        /* VERSION, ENCRYPTION not supported, INSTOPT, THREADID and MARS off */
        private static void write_prelogin(MemoryStream answer)
        {
            byte[][] options = { new byte[] { 10, 0, 0, 0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0x00 }, new byte[0], new byte[] { 0x00 } };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                answer.WriteByte((byte)i);
                answer.WriteByte((byte)(offset >> 8));
                answer.WriteByte((byte)offset);
                answer.WriteByte((byte)(options[i].Length >> 8));
                answer.WriteByte((byte)options[i].Length);
                offset += options[i].Length;
            }
            answer.WriteByte(0xFF);
            foreach (byte[] option in options)
            {
                answer.Write(option, 0, option.Length);
            }
        }

        /* Opens the login's database from its script; the Negotiate token is not checked */
        private SqliteConnection login(byte[] message, MemoryStream answer)
        {
            int name_offset = BitConverter.ToUInt16(message, 68);
            int name_length = BitConverter.ToUInt16(message, 70);
            string database_name = Encoding.Unicode.GetString(message, name_offset, name_length * 2);
            string script = Path.Combine(folder, database_name + ".sql");
            if (database_name.Length == 0 || !File.Exists(script))
            {
                write_error(answer, 4060, "Cannot open database \"" + database_name + "\" requested by the login.");
                return null;
            }
            SqliteConnection database = new SqliteConnection("Data Source=:memory:");
            database.Open();
            try
            {
                using (SqliteCommand command = database.CreateCommand())
                {
                    command.CommandText = File.ReadAllText(script);
                    command.ExecuteNonQuery();
                }
            }
            catch (SqliteException ex)
            {
                database.Dispose();
                write_error(answer, 4060, "Cannot open database \"" + database_name + "\" requested by the login. " + ex.Message);
                return null;
            }
            MemoryStream token = new MemoryStream();
            token.WriteByte(0x01);
            token.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }, 0, 4);
            write_b_varchar(token, "SQL Server stand-in");
            token.Write(new byte[] { 16, 0, 0, 0 }, 0, 4);
            write_token(answer, 0xAD, token.ToArray());
            token = new MemoryStream();
            token.WriteByte(0x04);
            write_b_varchar(token, "4096");
            write_b_varchar(token, "4096");
            write_token(answer, 0xE3, token.ToArray());
            write_done(answer, 0x00, 0x00, 0);
            return database;
        }

        /* Runs the batch's text in SQLite and answers its rows, every value as text */
        private static void run_batch(SqliteConnection database, byte[] message, MemoryStream answer)
        {
            int headers_length = BitConverter.ToInt32(message, 0);
            string query = Encoding.Unicode.GetString(message, headers_length, message.Length - headers_length);
            List<string[]> rows = new List<string[]>();
            string[] names;
            try
            {
                using (SqliteCommand command = database.CreateCommand())
                {
                    command.CommandText = query;
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        names = new string[reader.FieldCount];
                        for (int i = 0; i < names.Length; i++)
                        {
                            names[i] = reader.GetName(i);
                        }
                        while (reader.Read())
                        {
                            string[] row = new string[names.Length];
                            for (int i = 0; i < names.Length; i++)
                            {
                                row[i] = reader.IsDBNull(i) ? null : Convert.ToString(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture);
                            }
                            rows.Add(row);
                        }
                    }
                }
            }
            catch (SqliteException ex)
            {
                write_error(answer, 50000, ex.Message);
                return;
            }
            if (names.Length > 0)
            {
                answer.WriteByte(0x81);
                write_uint16(answer, names.Length);
                foreach (string name in names)
                {
                    answer.Write(new byte[] { 0, 0, 0, 0, 0x01, 0x00, 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 }, 0, 14);
                    write_b_varchar(answer, name);
                }
                foreach (string[] row in rows)
                {
                    answer.WriteByte(0xD1);
                    foreach (string value in row)
                    {
                        if (value == null)
                        {
                            write_uint16(answer, 0xFFFF);
                            continue;
                        }
                        byte[] text = Encoding.Unicode.GetBytes(value);
                        write_uint16(answer, text.Length);
                        answer.Write(text, 0, text.Length);
                    }
                }
            }
            write_done(answer, 0x10, 0xC1, rows.Count);
        }

        /* An ERROR token of class 16, then a DONE that marks the error */
        private static void write_error(MemoryStream answer, int number, string text)
        {
            MemoryStream token = new MemoryStream();
            token.Write(BitConverter.GetBytes(number), 0, 4);
            token.WriteByte(1);
            token.WriteByte(16);
            write_uint16(token, text.Length);
            byte[] text_bytes = Encoding.Unicode.GetBytes(text);
            token.Write(text_bytes, 0, text_bytes.Length);
            write_b_varchar(token, "127.0.0.1");
            write_b_varchar(token, "");
            token.Write(BitConverter.GetBytes(1), 0, 4);
            write_token(answer, 0xAA, token.ToArray());
            write_done(answer, 0x02, 0x00, 0);
        }

        private static void write_done(MemoryStream answer, int status, int command, long row_count)
        {
            answer.WriteByte(0xFD);
            write_uint16(answer, status);
            write_uint16(answer, command);
            answer.Write(BitConverter.GetBytes(row_count), 0, 8);
        }

        private static void write_token(MemoryStream answer, byte token_type, byte[] token)
        {
            answer.WriteByte(token_type);
            write_uint16(answer, token.Length);
            answer.Write(token, 0, token.Length);
        }

        private static void write_b_varchar(Stream stream, string text)
        {
            stream.WriteByte((byte)text.Length);
            byte[] text_bytes = Encoding.Unicode.GetBytes(text);
            stream.Write(text_bytes, 0, text_bytes.Length);
        }

        /* Little-endian, as every length inside a TDS token */
        private static void write_uint16(Stream stream, int value)
        {
            stream.WriteByte((byte)value);
            stream.WriteByte((byte)(value >> 8));
        }
    }
}
