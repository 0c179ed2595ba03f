/*
 * Wraps one native SQLite handle opened through SQLiteAPI and turns query results into DataTables
 * of string columns. The handle is opened in the constructor, used by every query and statement,
 * and released by Close or Dispose. Native failures reach the caller as SQLiteException, built by
 * ThrowException from either the native error text or the result code. Result cells are copied
 * straight out of the unmanaged array the native call fills, and that array is freed before the
 * table is returned.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using System.Data.SQLite;

namespace DatabaseAdapter
{
	/// <summary>
	/// 纯CLR下的SQlite的访问对象
	/// </summary>
	public class SQLiteDB : IDisposable
	{
		/// <summary>
		/// 构造函数,dbName为SQLiteDB名称
		/// </summary>
		/// <param name="dbName"></param>
		public SQLiteDB(string dbName)
		{
			string[] error;
			// A zero handle is reported as code 1, so ThrowException throws even when no error
			// text came back.
			sqlite = SQLiteAPI.SQLiteOpen(dbName, 0, out error);
			//
			ThrowException(error, (sqlite == IntPtr.Zero) ? 1 : 0, "Can't Open the sqlite database [" + dbName + "]", "");
		}

		/// <summary>
		/// 通过SQL命令语句返回查询表
		/// </summary>
		/// <param name="sql"></param>
		/// <returns></returns>
		public DataTable GetTableBySQL(string sql)
		{
			// A single pointer-sized slot that receives the address of the native result array;
			// the finally block frees it on every path.
			IntPtr tableAddr = Marshal.AllocHGlobal(IntPtr.Size);
			try
			{
				string[] error;
				//
				int row = 0, column = 0;
				int code = SQLiteAPI.SQLiteGetTable(sqlite, sql, tableAddr, ref row, ref column, out error);
				//
				ThrowException(error, code, "Can't execute the sql command", sql);
				//
				IntPtr typeAddr = Marshal.ReadIntPtr(tableAddr);
				DataTable dt = new DataTable();
				int dataAddrOffset = CreateColumns(dt, typeAddr, column);
				CreateRows(dt, typeAddr, dataAddrOffset, row, column);
				// Freed only after every cell has been copied into a managed string.
				SQLiteAPI.SQLiteFreeTable(typeAddr);
				//
				dt.AcceptChanges();
				//
				return dt;
			}
			finally
			{
				Marshal.FreeHGlobal(tableAddr);
			}
		}

		/// <summary>
		/// 执行SQL语句
		/// </summary>
		/// <param name="sql"></param>
		public void ExecuteSQL(string sql, object param)
		{
			string[] error;
			int code = SQLiteAPI.SQLiteExec(sqlite, sql, IntPtr.Zero, param, out error);
			//
			string msg = "";
			// A positive code takes its text from ErrorCodes, or a generic message when it has no
			// entry; a negative code keeps an empty message but still throws, since any nonzero
			// code does.
			if (code > 0)
			{
				if (ErrorCodes.ContainsKey(code))
				{
					msg = ErrorCodes[code];
				}
				else
				{
					msg = "Can't execute the sql command";
				}
			}
			//
			ThrowException(error, code, msg, sql);
		}

		/// <summary>
		/// 根据表名获取表
		/// </summary>
		/// <param name="tbName">表名</param>
		/// <returns></returns>
		public DataTable GetTableByName(string tbName)
		{
			// The name is placed into the statement text as it stands, so it has to be a valid
			// table name on its own.
			DataTable dt = GetTableBySQL("SELECT * FROM " + tbName);
			dt.TableName = tbName;
			return dt;
		}

		/// <summary>
		/// 关闭SQLiteDB
		/// </summary>
		public void Close()
		{
			// Resetting to zero makes a second Close, or Dispose after Close, do nothing.
			if (sqlite != IntPtr.Zero)
			{
				SQLiteAPI.SQLiteClose(sqlite);
				sqlite = IntPtr.Zero;
			}
		}

		private void ThrowException(string[] error, int code, string msg, string sql)
		{
			//Error trapped
			if ((error != null) && (error.Length > 0) && (!string.IsNullOrEmpty(error[0])))
			{
				// Native error text takes precedence over the code, and this constructor leaves
				// Code at 0 and Command null.
				throw new SQLiteException(error);
			}
			else if (code != 0)
			{
				throw new SQLiteException(msg, code, sql);
			}
		}

		private int CreateColumns(DataTable dt, IntPtr startAddr, int column)
		{
			int pos = 0;
			for (int i = 0; i < column; i++)
			{
				// Returns the byte offset just past the names, column times IntPtr.Size, which is
				// where the first row starts.
				IntPtr valueAddr = Marshal.ReadIntPtr(startAddr, pos);
				// Columns are added by name only, so every column has type string.
				dt.Columns.Add(Marshal.PtrToStringUTF8(valueAddr));
				pos += IntPtr.Size;
			}
			return pos;
		}

		private int CreateRows(DataTable dt, IntPtr startAddr, int offset, int row, int column)
		{
			for (int i = 0; i < row; i++)
				offset = CreateRow(dt, startAddr, offset, column);
			return offset;
		}

		private int CreateRow(DataTable dt, IntPtr startAddr, int offset, int column)
		{
			DataRow dr = dt.NewRow();
			for (int i = 0; i < column; i++)
			{
				// offset advances one pointer per cell whether or not the cell is NULL, so later
				// cells stay aligned.
				IntPtr valueAddr = Marshal.ReadIntPtr(startAddr, offset);
				//NULL
				if (valueAddr != IntPtr.Zero)
				{
					// Collects bytes up to the terminating zero before decoding, so multi-byte
					// UTF-8 characters decode whole; a zero pointer leaves the cell as DBNull.
					List<byte> bytes = new List<byte>();
					int moveStep = 0;
					//read utf8 bytes
					while (true)
					{
						byte b = Marshal.ReadByte(valueAddr, moveStep);
						if (b == 0)
							break;
						else
						{
							bytes.Add(b);
							moveStep++;
						}
					}
					//
					dr[i] = Encoding.UTF8.GetString(bytes.ToArray());
				}
				offset += IntPtr.Size;
			}
			dt.Rows.Add(dr);
			//
			return offset;
		}

		public void Dispose()
		{
			Close();
		}

		private IntPtr sqlite = IntPtr.Zero;
		/// <summary>
		/// Public, static and mutable, shared by all instances; ExecuteSQL uses it to turn result
		/// codes into messages.
		/// </summary>
		public static Dictionary<int, string> ErrorCodes = new Dictionary<int, string>
		{
			{1,"SQLITE_ERROR: SQL error or missing database"},
			{2,"SQLITE_INTERNAL:Internal logic error in SQLite"},
			{3,"SQLITE_PERM:Access permission denied"},
			{4,"SQLITE_ABORT:Callback routine requested an abort"},
			{5,"SQLITE_BUSY :The database file is locked"},
			{6,"SQLITE_LOCKED:A table in the database is locked"},
			{7,"SQLITE_NOMEM :A malloc() failed"},
			{8,"SQLITE_READONLY :Attempt to write a readonly database"},
			{9,"SQLITE_INTERRUPT:Operation terminated by sqlite3_interrupt()"},
			{10,"SQLITE_IOERR :Some kind of disk I/O error occurred"},
			{11,"SQLITE_CORRUPT:The database disk image is malformed"},
			{12,"SQLITE_NOTFOUND:Unknown opcode in sqlite3_file_control()"},
			{13,"SQLITE_FULL:Insertion failed because database is full"},
			{14,"SQLITE_CANTOPEN:Unable to open the database file"},
			{15,"SQLITE_PROTOCOL:Database lock protocol error"},
			{16,"SQLITE_EMPTY:Database is empty"},
			{17,"SQLITE_SCHEMA:The database schema changed"},
			{18,"SQLITE_TOOBIG:String or BLOB exceeds size limit"},
			{19,"SQLITE_CONSTRAINT:Abort due to constraint violation"},
			{20,"SQLITE_MISMATCH:Data type mismatch"},
			{21,"SQLITE_MISUSE:Library used incorrectly"},
			{22,"SQLITE_NOLFS:Uses OS features not supported on host"},
			{23,"SQLITE_AUTH:Authorization denied"},
			{24,"SQLITE_FORMAT:Auxiliary database format error"},
			{25,"SQLITE_RANGE:2nd parameter to sqlite3_bind out of range"},
			{26,"SQLITE_NOTADB:File opened that is not a database file"},
			{27,"SQLITE_NOTICE:Notifications from sqlite3_log()"},
			{28,"SQLITE_WARNING:Warnings from sqlite3_log()"},
			{100,"SQLITE_ROW      :sqlite3_step() has another row ready"},
			{101,"SQLITE_DONE     :sqlite3_step() has finished executing"}
		};
	}
}
