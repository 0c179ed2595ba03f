/*
 * Routes each SQL call to a SQLite 3 or SQLite 2 backend by reading the database file's first line
 * and looking for the SQLite 3 header text. Both exec and getTable hold one static lock across the
 * header check and the whole backend call, so calls through any instance run one at a time in the
 * process. Each call builds a fresh Sqlite3 or Sqlite2 object and uses its path-based methods,
 * which open and close the file within the call. DebugTable and test only write to the debug
 * output.
 */
using System;
using System.IO;
using System.Linq;
using System.Data;
using System.Data.SQLite;

namespace DatabaseAdapter
{
	/// <summary>
	/// Adapter for underlying SQLite databases;
	/// </summary>
	public class DatabaseAdapter : DatabaseInterface
	{
		//---------------------------------------------------------------
		/// <summary>
		/// exec
		/// </summary>
		public void exec(string dbFilePath, string sql)
		{
			lock (m_lock)
			{
				//--- check if it is SQLite3
				StreamReader fileReader = new StreamReader(dbFilePath);
				// SQLite 3 files begin with "SQLite format 3" followed by a NUL byte, so that text
				// falls in the first line read here; an empty file makes ReadLine return null and
				// the Contains call below then throws.
				string headString = fileReader.ReadLine();
				fileReader.Close();
				fileReader.Dispose();

				// Any file without that text, including one that is not a database at all, goes to
				// the SQLite 2 path.
				if (headString.Contains("SQLite format 3"))//SQLite 3
				{
					new Sqlite3().exec(dbFilePath, sql);
				}
				else//SQLite 2
				{
					new Sqlite2().exec(dbFilePath, sql);
				}
				
			}//lock
		}//exec()

		//---------------------------------------------------------------
		/// <summary>
		/// getTable
		/// </summary>
		public DataTable getTable(string dbFilePath, string sql)
		{
			// Replaced by the backend's table; both backends return an empty table instead of
			// throwing when the SQL fails.
			DataTable dataTable = new DataTable();

			lock (m_lock)
			{	
				//--- check if it is SQLite3
				StreamReader fileReader = new StreamReader(dbFilePath);
				string headString = fileReader.ReadLine();
				fileReader.Close();
				fileReader.Dispose();

				if (headString.Contains("SQLite format 3"))//SQLite 3
				{
					dataTable = new Sqlite3().getTable(dbFilePath, sql);
				}
				else//SQLite 2
				{
					dataTable = new Sqlite2().getTable(dbFilePath, sql);
				}
			}//lock

			return dataTable;
		}//getTable()

		//---------------------------------------------------------------
		/// <summary>
		/// DebugTable
		/// </summary>
		public static void DebugTable(DataTable table)
		{
			// Prints fixed 20-character cells each ending in '|', with a dash rule under the
			// header and after the last row; header names are padded but never cut, so a name
			// longer than 20 characters shifts its line.
			int rows = table.Rows.Count;
			int cols = table.Columns.Count;
			for (int c = 0; c < table.Columns.Count; c++)
			{
				string s = table.Columns[c].ToString();
				System.Diagnostics.Debug.Write(s.PadRight(20) + "|");
			}
			System.Diagnostics.Debug.WriteLine("");

			for (int c = 0; c < table.Columns.Count; c++)
			{
				System.Diagnostics.Debug.Write(new string('-', 20) + "+");
			}
			System.Diagnostics.Debug.WriteLine("");

			for (int r = 0; r < rows; r++)
			{
				DataRow datarow = table.Rows[r];

				for (int c = 0; c < cols; c++)
				{
					string s = datarow[c].ToString();

					// Long values are cut to 17 characters plus "...", exactly 20 wide: a
					// 25-character value keeps only its first 17.
					if (s.Length > 20)
					{
						s = s.Substring(0, 17) + "...";
					}
					System.Diagnostics.Debug.Write(s.PadRight(20) + "|");
				}
				System.Diagnostics.Debug.WriteLine("");
			}

			for (int c = 0; c < table.Columns.Count; c++)
			{
				System.Diagnostics.Debug.Write(new string('-', 20) + "+");
			}
			System.Diagnostics.Debug.WriteLine("");
		}//DebugTable()

		//---------------------------------------------------------------
		/// <summary>
		/// test
		/// </summary>
		public bool test(string sql)
		{
			// Splits on ';' and then glues back fragments that do not begin a new statement, so a
			// semicolon inside a value stays in its statement; a fragment begins a statement when
			// its first 11 characters, lowercased and leading spaces included, contain any of the
			// listed keywords.
			string[] sqlArray = sql.Split(';');

			for (int i = 0; i < sqlArray.Length; i++)
			{
				string statement = sqlArray[i];
				bool flag = false;
				for (int k = 1; (i + k) < sqlArray.Length && flag == false; k++)
				{
					string nextPart = sqlArray[i + k];
					string nextHead = nextPart.Substring(0, ((nextPart.Length > 11) ? 11 : nextPart.Length)).ToLower();
					if (nextHead.Contains("commit") || nextHead.Contains("insert") || nextHead.Contains("update") || nextHead.Contains("delete") || nextHead.Contains("create") || nextHead.Contains("drop") || nextHead.Contains("select") || nextHead.Contains("begin") || nextHead.Contains("alter"))
					{
						flag = true;
						// Jumps past the glued fragments: for "insert into t values('a", "b')",
						// "select 1", the select is found at k = 2, i becomes 1, and the loop's
						// i++ moves on to 2.
						i = i + k - 1;
					}
					else
					{
						statement = statement + ";" + sqlArray[i + k];
					}
				}
				// Statements containing begin or commit anywhere are not written; the method
				// returns true in every case.
				if (!statement.ToLower().Contains("begin") && !statement.ToLower().Contains("commit"))
				{
					System.Diagnostics.Debug.WriteLine(statement);
				}
			}
			return true;
		}//test(

		/// <summary>
		/// Static, so one lock is shared by every DatabaseAdapter instance.
		/// </summary>
		static private object m_lock = new object();

	}//class
}//namespace
