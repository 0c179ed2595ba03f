/*
 * Builds real SQLite 3 files with System.Data.SQLite and checks DatabaseAdapter's exec and
 * getTable against them, reading results back directly rather than through the adapter. The last
 * test runs SQLiteAES over a folder tree: the .db files at both depths change while a .txt with
 * the same bytes stays as is, and decrypting restores their exact bytes.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using Xunit;

namespace DatabaseAdapterTests
{
	//--- SQLite 3 files through DatabaseAdapter, and SQLiteAES on a folder tree
	public class Sqlite3Tests
	{
		/// <summary>
		/// Opening the connection creates the file; id is an integer primary key, so inserts that
		/// leave it out get ids 1, 2, 3 in order.
		/// </summary>
		static string NewSqlite3File()
		{
			string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
			using (SQLiteConnection con = new SQLiteConnection("Data Source=" + path))
			{
				con.Open();
				new SQLiteCommand("create table t(id integer primary key, name text)", con).ExecuteNonQuery();
			}
			return path;
		}

		/// <summary>
		/// Reads past DatabaseAdapter so the asserts see what exec wrote to the file; Fill opens
		/// and closes the unopened connection itself.
		/// </summary>
		static DataTable ReadDirect(string path, string sql)
		{
			DataTable table = new DataTable();
			using (SQLiteConnection con = new SQLiteConnection("Data Source=" + path))
				new SQLiteDataAdapter(sql, con).Fill(table);
			return table;
		}

		[Fact]
		public void ExecWritesToTheFile()
		{
			string path = NewSqlite3File();
			DatabaseAdapter.DatabaseAdapter adapter = new DatabaseAdapter.DatabaseAdapter();
			adapter.exec(path, "create table u(a text)");
			adapter.exec(path, "insert into t(name) values ('a'); insert into t(name) values ('b'); insert into t(name) values ('c')");
			adapter.exec(path, "update t set name = 'B' where id = 2");
			adapter.exec(path, "delete from t where id = 3");

			DataTable table = ReadDirect(path, "select name from t order by id");
			// Trace: a, b and c get ids 1 to 3, id 2 becomes B, id 3 is deleted, leaving a and B.
			Assert.Equal(new object[] { "a", "B" }, new object[] { table.Rows[0][0], table.Rows[1][0] });
			Assert.Equal(2, table.Rows.Count);
			// The create of u also reached the file.
			Assert.Equal(1, ReadDirect(path, "select * from sqlite_master where name = 'u'").Rows.Count);
		}

		[Fact]
		public void GetTableReturnsRowsAndSwallowsBadSql()
		{
			string path = NewSqlite3File();
			DatabaseAdapter.DatabaseAdapter adapter = new DatabaseAdapter.DatabaseAdapter();
			adapter.exec(path, "insert into t(name) values ('x'); insert into t(name) values ('y')");

			DataTable table = adapter.getTable(path, "select id, name from t order by id");
			Assert.Equal(new[] { "id", "name" }, new[] { table.Columns[0].ColumnName, table.Columns[1].ColumnName });
			Assert.Equal(2, table.Rows.Count);
			Assert.Equal("y", table.Rows[1]["name"]);

			// A bad query gives an empty table with no columns instead of an exception.
			DataTable bad = adapter.getTable(path, "select * from nosuch");
			Assert.Empty(bad.Rows);
			Assert.Empty(bad.Columns);
		}

		[Fact]
		public void AesEncryptsSqlite2FilesOfTheTreeAndDecryptsThemBack()
		{
			string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			string sub = Path.Combine(root, "sub");
			Directory.CreateDirectory(sub);
			// The same header bytes go to a .db in the root, a .db in sub and a .txt, so only
			// depth and extension differ.
			string top = Path.Combine(root, "a.db"), deep = Path.Combine(sub, "b.db"), other = Path.Combine(sub, "c.txt");
			byte[] plain = System.Text.Encoding.ASCII.GetBytes(Sqlite2Tests.Header + "\nsome data");
			File.WriteAllBytes(top, plain);
			File.WriteAllBytes(deep, plain);
			File.WriteAllBytes(other, plain);

			DatabaseAdapter.SQLiteAES.dbEncrypt(root);
			Assert.NotEqual(plain, File.ReadAllBytes(top));
			Assert.NotEqual(plain, File.ReadAllBytes(deep));
			// The .txt is left alone even with the same content.
			Assert.Equal(plain, File.ReadAllBytes(other));

			DatabaseAdapter.SQLiteAES.dbDecrypt(root);
			Assert.Equal(plain, File.ReadAllBytes(top));
			Assert.Equal(plain, File.ReadAllBytes(deep));

			//--- a .db that doesn't decrypt is kept as it is, and the error surfaces
			string broken = Path.Combine(sub, "broken.db");
			File.WriteAllBytes(broken, new byte[] { 1, 2, 3, 4, 5 });
			Assert.ThrowsAny<Exception>(() => DatabaseAdapter.SQLiteAES.dbDecrypt(root));
			// The broken file keeps its five bytes though dbDecrypt throws.
			Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, File.ReadAllBytes(broken));
		}
	}
}
