/*
 * Runs SQL against SQLite 2 files through SQLiteDataBase in two styles. The path-based exec and
 * getTable open the file, run one statement and close it again within the call. The other methods
 * share the m_db connection: open has to come first and succeed, then any number of exec and
 * getTable calls follow, and close clears m_db so open can be called again. Errors do not leave
 * these methods; they go to the debug output and return as false or an empty table.
 */
using System;
using System.Data;
using System.Runtime.InteropServices;


namespace DatabaseAdapter
{
	class Sqlite2 : DatabaseInterface
	{
		/// <summary>
		/// Null while closed; set only by a successful open.
		/// </summary>
		private SQLiteDataBase m_db;


		//---------------------------------------------------------------
		/// <summary>
		/// exec
		/// </summary>
		public void exec(string dbFilePath, string sql)
		{
			// Declared outside the try so finally can close it when Open or the statement throws.
			SQLiteDataBase db = null;
				
			try
			{
				//--- open db
				db = new SQLiteDataBase(dbFilePath);
				db.Open();
				//--- excute sql
				db.ExeNonQuery(sql);
			}
			catch (System.Exception e)
			{
				// The exception is swallowed, so callers of this overload cannot tell a failed
				// statement from one that ran.
				System.Diagnostics.Debug.WriteLine("== (Sqlite2 - exec):" + e.Message + "SQL:" + sql);
			}
			finally
			{
				//--- close db
				if (db != null)
				{
					db.Close();
				}
			}
		}//exec()




		//---------------------------------------------------------------
		/// <summary>
		/// getTable
		/// </summary>
		public DataTable getTable(string dbFilePath, string sql)
		{
			SQLiteDataBase db = null;
			DataTable dataTable = new DataTable();
				
			try
			{
				//--- open db
				db = new SQLiteDataBase(dbFilePath);
				db.Open();
											
				//--- get table
				dataTable = db.ExcDataTable(sql, "");
			}
			catch (System.Exception e)
			{
				System.Diagnostics.Debug.WriteLine("== (Sqlite2 - getTable):" + e.Message + "SQL:" + sql);

				// finally still runs before this return, so the database is closed on the failure
				// path too.
				return dataTable;
			}
			finally
			{
				//--- close db
				if (db != null)
				{
					db.Close();
				}
			}

			return dataTable;
		}//getTable()



		//---------------------------------------------------------------
		public bool open(string dbFilePath)
		{
			// A second open without close is refused and the existing connection stays in place;
			// in debug builds the assert fires first.
			if (m_db != null)
			{
				System.Diagnostics.Debug.Assert(false);
				System.Diagnostics.Debug.WriteLine("== (Sqlite3) - open() ERROR: connection is not null.");

				return false;
			}

			try
			{
				m_db = new SQLiteDataBase(dbFilePath);
				m_db.Open();
				return true;
			}
			catch(System.Exception e)
			{
				// Covers the case where the constructor succeeded but Open threw, and resets m_db
				// so a later open is allowed.
				if (m_db != null)
				{
					m_db.Close();
					m_db = null;
				}

				System.Diagnostics.Debug.WriteLine("== (Sqlite2) - open() ERROR:" + e.Message);
				return false;
			}
			
		}


		public bool exec(string sql)
		{
			if (m_db == null)
			{
				System.Diagnostics.Debug.Assert(false);
				System.Diagnostics.Debug.WriteLine("== (Sqlite2) -exec() ERROR: connection is null.");

				return false;
			}
		
			try
			{
				m_db.ExeNonQuery(sql);	
				return true;
			}
			catch(System.Exception e)
			{
					
				System.Diagnostics.Debug.WriteLine("== (Sqlite2) - exec():" + e.Message + "SQL:" + sql);

				return false;
			}
		}


		public DataTable getTable(string sql)
		{
			DataTable dataTable = new DataTable();
			if (m_db == null)
			{
				System.Diagnostics.Debug.Assert(false);
				System.Diagnostics.Debug.WriteLine("== (Sqlite2) -getTable() ERROR: connection is null.");

				return dataTable;
			}
		
			try
			{
				dataTable = m_db.ExcDataTable(sql, "");

				return dataTable;
			}
			catch(System.Exception e)
			{
					
				System.Diagnostics.Debug.WriteLine("== (Sqlite2) - getTable():" + e.Message + "SQL:" + sql);
				// A failed query returns the empty table created before the try.
				return dataTable;
			}
		}


		public void close()
		{
			// Calling close twice reaches the assert below on the second call instead of throwing.
			if (m_db != null)
			{
				m_db.Close();
				m_db = null;
				return;
			}

			System.Diagnostics.Debug.Assert(false);
			System.Diagnostics.Debug.WriteLine("== (Sqlite2) - close() ERROR: connection is null.");
		}		


	}//class

	/// <summary>
	/// Native sqlite_* bindings to a library named by a relative path under Service; sql is
	/// marshalled with the default string conversion, unlike the UTF-8 handling in SQLiteAPI.
	/// </summary>
	class Sqlite2API
	{	
		[DllImport(
			"Service\\Sqlite2.dll",
			EntryPoint = "sqlite_open",
			CallingConvention = CallingConvention.Cdecl)]
			public static extern IntPtr SQLiteOpen(string fileName,
				int mode, out string[] error);

		[DllImport(
			"Service\\Sqlite2.dll",
			EntryPoint = "sqlite_close",
			CallingConvention = CallingConvention.Cdecl)]
			public static extern void SQLiteClose(IntPtr sqlite);

		[DllImport(
			"Service\\Sqlite2.dll",
			EntryPoint = "sqlite_get_table",
			CallingConvention = CallingConvention.Cdecl)]
			public static extern int SQLiteGetTable(IntPtr sqlite,
				string sql, IntPtr table, ref int row,
				ref int column, out string[] error);

		[DllImport(
			"Service\\Sqlite2.dll",
			EntryPoint = "sqlite_free_table",
			CallingConvention = CallingConvention.Cdecl)]
			public static extern void SQLiteFreeTable(IntPtr table);

		[DllImport(
			"Service\\Sqlite2.dll",
			EntryPoint = "sqlite_exec",
			CallingConvention = CallingConvention.Cdecl)]
			public static extern int SQLiteExec(IntPtr sqlite,
				string sql, IntPtr callBack,
				object param, out string[] error);
	}//class

}//namespace
