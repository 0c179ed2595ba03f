/*
 * Runs SQL against SQLite 3 files through System.Data.SQLite, in the same two styles as Sqlite2:
 * path-based exec and getTable that open and close a connection per call, and open, exec, getTable
 * and close that share m_con. Failures are written to the debug output and become false or an
 * empty table instead of exceptions. Every place that closes a connection follows it with a full
 * garbage collection and a wait for finalizers, so each close blocks the calling thread until
 * pending finalizers have run.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Runtime.CompilerServices;

using System.Data.SQLite;



namespace DatabaseAdapter
{
	class Sqlite3 : DatabaseInterface
	{
		/// <summary>
		/// Null while closed; open sets it, and close disposes and clears it.
		/// </summary>
		private SQLiteConnection m_con = null;

		//---------------------------------------------------------------
		/// <summary>
		/// exec
		/// </summary>
		public void exec(string dbFilePath, string sql)
		{
			SQLiteConnection dbConnection = null;
			SQLiteCommand cmd = null;
			try
			{
				//--- open db
				dbConnection = new SQLiteConnection("Data Source=" + dbFilePath);
				dbConnection.Open();

				//--- execute sql
				cmd = new SQLiteCommand(sql, dbConnection);
				// The number of affected rows it returns is discarded.
				cmd.ExecuteNonQuery();
				
			}
			catch (System.Exception e)
			{
				System.Diagnostics.Debug.WriteLine("== (Sqlite3 - exec):" + e.Message + " SQL=" + sql);
			}
			finally
			{
				// Each cleanup step has its own try, so a null cmd, left when the connection fails
				// to open, cannot stop the connection from being closed.
				try 
				{ 
					cmd.Dispose();
				}				
				catch (System.Exception){}

				//--- close db
			  try 
			  { 
					dbConnection.Close();
					dbConnection.Dispose();
					// taking care of a closed by unreleased file stream
					GC.Collect();
					GC.WaitForPendingFinalizers();
				}				
				catch (System.Exception){}
			}	
		}



		//---------------------------------------------------------------
		/// <summary>
		/// getTable
		/// </summary>
		public DataTable getTable(string dbFilePath, string sql)
		{
			DataTable dataTable = new DataTable();
			SQLiteConnection dbConnection = null;
			SQLiteDataAdapter dataAdapter = null;
				
			try
			{
				//--- open db
				dbConnection = new SQLiteConnection("Data Source=" + dbFilePath);
				dbConnection.Open();

				dataAdapter = new SQLiteDataAdapter(sql, dbConnection);
				// Fill adds the result's columns and rows; if it fails partway, any rows already
				// loaded stay in the returned table, unlike the shared-connection getTable, which
				// clears them.
				dataAdapter.Fill(dataTable);
			}
			catch (System.Exception e)
			{
				System.Diagnostics.Debug.WriteLine("== (Sqlite3 - getTable):" + e.Message + "SQL:" + sql);
			}
			finally
			{
				//--- close db
					try 
					{ 
						// When opening fails, dataAdapter is still null and this throws; the empty
						// catch absorbs that so the connection below is still closed.
						dataAdapter.Dispose();
					}				
					catch (System.Exception){}

					try 
					{ 
						dbConnection.Close();
						dbConnection.Dispose();
						// taking care of a closed by unreleased file stream
						GC.Collect();
						GC.WaitForPendingFinalizers();
					}				
					catch (System.Exception){}
			}

			return dataTable;
		}//getTable()


		//---------------------------------------------------------------
		public bool open(string dbFilePath)
		{
			// Refuses a second open while m_con is set, keeping the existing connection.
			if (m_con != null)
			{
				System.Diagnostics.Debug.Assert(false);
				System.Diagnostics.Debug.WriteLine("== (Sqlite3) - open() ERROR: connection is not null.");

				return false;
			}
			
			
			try
			{
				m_con = new SQLiteConnection("Data Source=" + dbFilePath);
				m_con.Open();
				return true;
			}
			catch(System.Exception e)
			{
				// m_con is set once the constructor succeeds, so a failed Open is still closed,
				// disposed and cleared, letting open be retried.
				if (m_con != null)
				{
					m_con.Close();
					m_con.Dispose();
					// taking care of a closed by unreleased file stream
					GC.Collect();
					GC.WaitForPendingFinalizers();

					m_con = null;
				}
				System.Diagnostics.Debug.WriteLine("== (Sqlite3) - open() ERROR:" + e.Message);
				return false;
			}
			
		}


		public bool exec(string sql)
		{
			if (m_con == null)
			{
				System.Diagnostics.Debug.Assert(false);
				System.Diagnostics.Debug.WriteLine("== (Sqlite3) -exec() ERROR: connection is null.");

				return false;
			}
		
			SQLiteCommand cmd = null;
			try
			{
				cmd = new SQLiteCommand(sql, m_con);
				cmd.ExecuteNonQuery();
				// Disposed separately on the success and failure paths, since there is no finally.
				cmd.Dispose();


				
				return true;
			}
			catch(System.Exception e)
			{
				if (cmd != null)
				{
					cmd.Dispose();
				}
					
				System.Diagnostics.Debug.WriteLine("== (Sqlite3) - exec():" + e.Message + "SQL:" + sql);
				return false;
			}
		}


		public DataTable getTable(string sql)
		{
			DataTable dataTable = new DataTable();
			if (m_con == null)
			{
				System.Diagnostics.Debug.Assert(false);
				System.Diagnostics.Debug.WriteLine("== (Sqlite3) -getTable() ERROR: connection is null.");

				return dataTable;
			}
		
			SQLiteDataAdapter dataAdapter = null;
			try
			{
				dataAdapter = new SQLiteDataAdapter(sql, m_con);
				dataAdapter.Fill(dataTable);
				dataAdapter.Dispose();
				
				return dataTable;
			}
			catch(System.Exception e)
			{
				if (dataAdapter != null)
				{
					dataAdapter.Dispose();
				}

				// Clear removes any rows loaded before the failure but keeps the columns Fill
				// already added.
				dataTable.Clear();
					
				System.Diagnostics.Debug.WriteLine("== (Sqlite3) - getTable():" + e.Message + "SQL:" + sql);
				return dataTable;
			}
		}


		public void close()
		{
			// close on an already closed object reaches the assert and writes a message instead of
			// throwing.
			if (m_con != null)
			{
				m_con.Close();
				m_con.Dispose();
				// taking care of a closed by unreleased file stream
				GC.Collect();
				GC.WaitForPendingFinalizers();
				m_con = null;
				return;
			}

			System.Diagnostics.Debug.Assert(false);
			System.Diagnostics.Debug.WriteLine("== (Sqlite3) - close() ERROR: connection is null.");
		}		
	}//class

}//namespace
