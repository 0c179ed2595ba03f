/*
 * Declares cdecl P/Invoke bindings for the sqlite_* C functions in two native libraries, one per
 * process bitness, plus a SQLiteAPI facade that picks between them on every call. SQLiteAPI checks
 * IntPtr.Size, which is 4 in a 32-bit process and 8 in a 64-bit one, and forwards the same
 * arguments to SQLiteAPI32 or SQLiteAPI64. The two binding classes therefore have to keep
 * identical signatures apart from their library name. SQLiteDB reaches the native code only
 * through SQLiteAPI.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace DatabaseAdapter
{
	/// <summary>
	/// Bound to SQLiteDll.dll, which the facade uses only in a 32-bit process.
	/// </summary>
	public class SQLiteAPI32
	{
		[DllImport("SQLiteDll.dll", EntryPoint = "sqlite_open", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr SQLiteOpen(string fileName, int mode, out string[] error);

		[DllImport("SQLiteDll.dll", EntryPoint = "sqlite_close", CallingConvention = CallingConvention.Cdecl)]
		public static extern void SQLiteClose(IntPtr sqlite);

		/// <summary>
		/// The query is marshalled as NUL-terminated UTF-8; table must point to writable memory one
		/// pointer wide, where the native side stores the address of its result array.
		/// </summary>
		[DllImport("SQLiteDll.dll", EntryPoint = "sqlite_get_table", CallingConvention = CallingConvention.Cdecl)]
		public static extern int SQLiteGetTable(IntPtr sqlite, [MarshalAs(UnmanagedType.LPUTF8Str)] string sql, IntPtr table, ref int row, ref int column, out string[] error);

		[DllImport("SQLiteDll.dll", EntryPoint = "sqlite_free_table", CallingConvention = CallingConvention.Cdecl)]
		public static extern void SQLiteFreeTable(IntPtr table);

		[DllImport("SQLiteDll.dll", EntryPoint = "sqlite_exec", CallingConvention = CallingConvention.Cdecl)]
		public static extern int SQLiteExec(IntPtr sqlite, byte[] sql, IntPtr callBack, IntPtr param, out string[] error);
	}

	/// <summary>
	/// Same entry points and signatures bound to SQLiteDll64.dll for 64-bit processes.
	/// </summary>
	public class SQLiteAPI64
	{
	    [DllImport("SQLiteDll64.dll", EntryPoint = "sqlite_open", CallingConvention = CallingConvention.Cdecl)]
	    public static extern IntPtr SQLiteOpen(string fileName, int mode, out string[] error);

	    [DllImport("SQLiteDll64.dll", EntryPoint = "sqlite_close", CallingConvention = CallingConvention.Cdecl)]
	    public static extern void SQLiteClose(IntPtr sqlite);

	    [DllImport("SQLiteDll64.dll", EntryPoint = "sqlite_get_table", CallingConvention = CallingConvention.Cdecl)]
	    public static extern int SQLiteGetTable(IntPtr sqlite, [MarshalAs(UnmanagedType.LPUTF8Str)] string sql, IntPtr table, ref int row, ref int column, out string[] error);

	    [DllImport("SQLiteDll64.dll", EntryPoint = "sqlite_free_table", CallingConvention = CallingConvention.Cdecl)]
	    public static extern void SQLiteFreeTable(IntPtr table);

	    [DllImport("SQLiteDll64.dll", EntryPoint = "sqlite_exec", CallingConvention = CallingConvention.Cdecl)]
	    public static extern int SQLiteExec(IntPtr sqlite, byte[] sql, IntPtr callBack, IntPtr param, out string[] error);
	}

	public class SQLiteAPI
	{
	    public static IntPtr SQLiteOpen(string fileName, int mode, out string[] error)
	    {
	        // Every size other than 4 is sent to the 64-bit library.
	        if (IntPtr.Size == 4)
	            return SQLiteAPI32.SQLiteOpen(fileName, mode, out error);
	        else
	            return SQLiteAPI64.SQLiteOpen(fileName, mode, out error);
	    }


	    public static void SQLiteClose(IntPtr sqlite)
	    {
	        if (IntPtr.Size == 4)
	            SQLiteAPI32.SQLiteClose(sqlite);
	        else
	            SQLiteAPI64.SQLiteClose(sqlite);
	    }


	    /// <summary>
	    /// row and column come back holding the result's row and column counts;
	    /// SQLiteDB.GetTableBySQL describes how the returned array is laid out.
	    /// </summary>
	    public static int SQLiteGetTable(IntPtr sqlite, string sql, IntPtr table, ref int row, ref int column, out string[] error)
	    {
	        if (IntPtr.Size == 4)
	            return SQLiteAPI32.SQLiteGetTable(sqlite, sql, table, ref row, ref column, out error);
	        else
	            return SQLiteAPI64.SQLiteGetTable(sqlite, sql, table, ref row, ref column, out error);
	    }


	    public static void SQLiteFreeTable(IntPtr table)
	    {
	        if (IntPtr.Size == 4)
	            SQLiteAPI32.SQLiteFreeTable(table);
	        else
	            SQLiteAPI64.SQLiteFreeTable(table);
	    }


	    /// <summary>
	    /// The param argument is not forwarded; IntPtr.Zero goes to the native call every time.
	    /// </summary>
	    public static int SQLiteExec(IntPtr sqlite, string sql, IntPtr callBack, object param, out string[] error)
	    {
	        // A byte array is passed with no terminator of its own, so the NUL is appended before
	        // encoding: "ab" becomes the three bytes 61 62 00.
	        byte[] utf8Bytes = Encoding.UTF8.GetBytes(sql + "\0");
	        if (IntPtr.Size == 4)
	            return SQLiteAPI32.SQLiteExec(sqlite, utf8Bytes, callBack, IntPtr.Zero, out error);
	        else
	            return SQLiteAPI64.SQLiteExec(sqlite, utf8Bytes, callBack, IntPtr.Zero, out error);
	    }
	}
}
