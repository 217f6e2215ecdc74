// A stand-in for SQL Server, for running and testing this project; it is not SQL Server.
// It speaks the part of SQL Server's wire protocol (TDS) that System.Data.SqlClient uses for this
// project's calls, on 127.0.0.1, and hands the SQL on to one in-memory SQLite database.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
	public class Server
	{
		class Param { public string Name; public bool ByRef; public byte[] TypeInfo; public object Value; }

		static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
		static readonly Dictionary<string, string> procedures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		static readonly SqliteConnection db = new SqliteConnection("Data Source=:memory:");

		public static void Main(string[] args)
		{
			Start(int.Parse(args[0]), args.Skip(1).ToArray());
			Console.WriteLine("Listening on 127.0.0.1:" + args[0]);
			Thread.Sleep(Timeout.Infinite);
		}

		/// <summary>
		/// Runs each script (batches split at GO lines), then serves on 127.0.0.1:port, a thread per
		/// connection. Returns once listening.
		/// </summary>
		public static void Start(int port, params string[] scripts)
		{
			db.Open();
			foreach (string script in scripts)
				foreach (string batch in Regex.Split(File.ReadAllText(script), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
					Run(batch, new List<Param>(), new BinaryWriter(Stream.Null));
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			new Thread(() =>
			{
				while (true)
				{
					TcpClient client = listener.AcceptTcpClient();
					new Thread(() => Serve(client)) { IsBackground = true }.Start();
				}
			}) { IsBackground = true }.Start();
		}

		static void Serve(TcpClient client)
		{
			using (client)
			{
				Stream stream = client.GetStream();
				byte[] header = new byte[8];
				try
				{
					while (true)
					{
						MemoryStream message = new MemoryStream();
						do
						{
							stream.ReadExactly(header);
							byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
							stream.ReadExactly(body);
							message.Write(body);
						} while ((header[1] & 0x01) == 0);
						byte[] reply = Answer(header[0], message.ToArray());
						for (int offset = 0, id = 1; offset < reply.Length; offset += 4088, id++)
						{
							int size = Math.Min(4088, reply.Length - offset);
							bool last = offset + size == reply.Length;
							stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, (byte)id, 0 });
							stream.Write(reply, offset, size);
						}
					}
				}
				catch (IOException)
				{
				}
			}
		}

		static byte[] Answer(int type, byte[] message)
		{
			MemoryStream reply = new MemoryStream();
			BinaryWriter w = new BinaryWriter(reply);
			if (type == 0x12)
				w.Write(new byte[] { 0x01, 0x00, 0x06, 0x00, 0x01, 0xFF, 0x02 });
			else if (type == 0x10)
			{
				w.Write(new byte[] { 0xE3, 0x08, 0x00, 0x07, 0x05 }); w.Write(Collation); w.Write((byte)0);
				w.Write(new byte[] { 0xAD, 0x0A, 0x00, 0x01, 0x74, 0x00, 0x00, 0x04, 0x00, 0x10, 0x00, 0x00, 0x00 });
				Done(w, 0, 0, 0);
			}
			else
				lock (db)
				{
					try
					{
						BinaryReader r = new BinaryReader(new MemoryStream(message));
						r.ReadBytes(r.ReadInt32() - 4);
						if (type == 0x01)
							Run(Encoding.Unicode.GetString(r.ReadBytes(message.Length)), new List<Param>(), w);
						else
							Call(r, w);
						Done(w, 0, 0, 0);
					}
					catch (Exception e)
					{
						byte[] text = Encoding.Unicode.GetBytes(e.Message);
						// Every failure is reported as error number 50000 at severity 16, with the
						// exception's message as its text, unlike SQL Server, which reports each
						// error's own number and severity.
						w.Write((byte)0xAA); w.Write((ushort)(text.Length + 14)); w.Write(50000); w.Write((byte)1); w.Write((byte)16);
						w.Write((ushort)(text.Length / 2)); w.Write(text); w.Write((ushort)0); w.Write(1);
						Done(w, 0x02, 0, 0);
					}
				}
			return reply.ToArray();
		}

		/// <summary>
		/// An RPC: the procedure's name, then each parameter's name, status, type and value.
		/// </summary>
		static void Call(BinaryReader r, BinaryWriter w)
		{
			string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadUInt16() * 2));
			r.ReadUInt16();
			List<Param> parameters = new List<Param>();
			while (r.BaseStream.Position < r.BaseStream.Length)
			{
				Param p = new Param { Name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2)), ByRef = (r.ReadByte() & 0x01) != 0 };
				byte type = r.ReadByte();
				if (type == 0x26)
				{
					p.TypeInfo = new byte[] { type, r.ReadByte() };
					p.Value = r.ReadByte() == 0 ? null : (object)r.ReadInt32();
				}
				else if (type == 0xE7)
				{
					p.TypeInfo = new[] { type }.Concat(r.ReadBytes(7)).ToArray();
					int length = r.ReadUInt16();
					p.Value = length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
				}
				else
					throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported.");
				parameters.Add(p);
			}
			string body;
			if (!procedures.TryGetValue(name, out body))
				throw new Exception("Could not find stored procedure '" + name + "'.");
			Run(body, parameters, w);
			foreach (Param p in parameters.Where(p => p.ByRef))
			{
				w.Write((byte)0xAC); w.Write((ushort)0); Name(w, p.Name);
				w.Write((byte)1); w.Write(0); w.Write((ushort)1); w.Write(p.TypeInfo);
				Value(w, p.TypeInfo[0] == 0x26, p.Value);
			}
		}

		/// <summary>
		/// Stores a CREATE PROCEDURE batch's body under its name; else runs the statements in order.
		/// </summary>
		static void Run(string batch, List<Param> parameters, BinaryWriter w)
		{
			Match create = Regex.Match(batch, @"^\s*CREATE\s+PROC(EDURE)?\s+(\S+).*?\bAS\b(.*)$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
			if (create.Success)
			{
				// Only the text after AS is kept, and the declared parameters are dropped, so
				// nothing checks the arguments a call passes, unlike SQL Server, which validates
				// them.
				procedures[create.Groups[2].Value] = create.Groups[3].Value;
				return;
			}
			foreach (string statement in Regex.Split(batch, @";(?=(?:[^']*'[^']*')*[^']*$)").Where(s => s.Trim().Length > 0))
			{
				Match set = Regex.Match(statement, @"^\s*SET\s+(@\w+)\s*=(.*)$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
				// Statements run as SQLite SQL rather than T-SQL, and a SET @name = expr is run as
				// SELECT expr with the result stored in that parameter.
				SqliteCommand command = new SqliteCommand(set.Success ? "SELECT " + set.Groups[2].Value : statement, db);
				foreach (Param p in parameters)
					command.Parameters.AddWithValue(p.Name, p.Value ?? DBNull.Value);
				if (set.Success)
				{
					object value = command.ExecuteScalar();
					parameters.First(p => p.Name == set.Groups[1].Value).Value = value is DBNull ? null : value;
					continue;
				}
				using (SqliteDataReader reader = command.ExecuteReader())
				{
					if (reader.FieldCount == 0)
					{
						if (Regex.IsMatch(statement, @"^\s*(INSERT|UPDATE|DELETE)\b", RegexOptions.IgnoreCase))
							Done(w, 0x11, 0, reader.RecordsAffected);
						continue;
					}
					bool[] isInt = new bool[reader.FieldCount];
					w.Write((byte)0x81); w.Write((ushort)reader.FieldCount);
					for (int i = 0; i < reader.FieldCount; i++)
					{
						isInt[i] = reader.GetDataTypeName(i).StartsWith("INT", StringComparison.OrdinalIgnoreCase);
						w.Write(0); w.Write((ushort)1);
						// A column whose SQLite type name doesn't start with INT goes out as
						// nvarchar, where SQL Server sends each column's real type.
						w.Write(isInt[i] ? new byte[] { 0x26, 0x04 } : new byte[] { 0xE7, 0x40, 0x1F });
						if (!isInt[i])
							w.Write(Collation);
						Name(w, reader.GetName(i));
					}
					long rows = 0;
					for (; reader.Read(); rows++)
					{
						w.Write((byte)0xD1);
						for (int i = 0; i < reader.FieldCount; i++)
							Value(w, isInt[i], reader.IsDBNull(i) ? null : reader.GetValue(i));
					}
					Done(w, 0x11, 0xC1, rows);
				}
			}
		}

		static void Name(BinaryWriter w, string name)
		{
			w.Write((byte)name.Length); w.Write(Encoding.Unicode.GetBytes(name));
		}

		static void Value(BinaryWriter w, bool isInt, object value)
		{
			if (isInt && value == null)
				w.Write((byte)0);
			else if (isInt)
			{
				w.Write((byte)4); w.Write(Convert.ToInt32(value));
			}
			else if (value == null)
				w.Write((ushort)0xFFFF);
			else
			{
				byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value));
				w.Write((ushort)text.Length); w.Write(text);
			}
		}

		static void Done(BinaryWriter w, ushort status, ushort command, long count)
		{
			w.Write((byte)0xFD); w.Write(status); w.Write(command); w.Write(count);
		}
	}
}
