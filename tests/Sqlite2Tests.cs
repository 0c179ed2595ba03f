/*
 * Exercises SQLite 2 files end to end: each file is made as a header line plus statements run
 * through SQLiteDataBase.ExeNonQuery, then used through DatabaseAdapter, SQLiteDataBase and
 * SQLiteDB. The tests cover routing by file header, lists of statements and their failure, parsing
 * the schema into DbStruct, writing DataTable changes back with SaveDataTable, and SQLite's own
 * error messages. Values read back are compared as strings such as "1" and "5001", even from int
 * columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using DatabaseAdapter;
using Xunit;

namespace DatabaseAdapterTests
{
	//--- SQLite 2 files (the stand-in of stubs/) through DatabaseAdapter, SQLiteDataBase and SQLiteDB
	public class Sqlite2Tests
	{
		/// <summary>
		/// Written as the first line of each new file; the routing test checks the file still
		/// starts with it after writes, and Sqlite3Tests reuses it for its .db files.
		/// </summary>
		public const string Header = "** This file contains an SQLite 2.1 database **";

		/// <summary>
		/// Each call gets its own file under the temp folder from a new Guid; null sql leaves a
		/// file holding only the header, which the adapter reads as an empty database.
		/// </summary>
		public static string NewSqlite2File(string sql)
		{
			string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
			File.WriteAllText(path, Header + "\n");
			if (sql != null)
				new SQLiteDataBase(path).ExeNonQuery(sql);
			return path;
		}

		/// <summary>
		/// The fields span several lines and id carries a trailing -- remark, so DbStruct's
		/// handling of multi-line definitions, defaults, not null and remarks can be checked.
		/// </summary>
		const string Person = "create table person(\n id integer not null, -- key, given by hand\n name varchar(20) default 'none',\n age int\n)";

		[Fact]
		public void AdapterRoutesSqlite2FilesToSqlite2()
		{
			string path = NewSqlite2File(null);
			DatabaseAdapter.DatabaseAdapter adapter = new DatabaseAdapter.DatabaseAdapter();
			Assert.Empty(adapter.getTable(path, "select * from sqlite_master").Rows);
			adapter.exec(path, "create table t(a text, b int)");
			adapter.exec(path, "insert into t values ('x', 1); insert into t values ('y', 2)");

			DataTable table = adapter.getTable(path, "select * from t order by b");
			Assert.Equal("b", table.Columns[1].ColumnName);
			// Both columns come back as text: b holds 1 and 2 but reads as "1" and "2".
			Assert.Equal(new object[] { "x", "1", "y", "2" }, new[] { table.Rows[0][0], table.Rows[0][1], table.Rows[1][0], table.Rows[1][1] });
			Assert.StartsWith(Header, File.ReadAllText(path));
		}

		[Fact]
		public void DataBaseExecutesAndReads()
		{
			string path = NewSqlite2File(Person + ";create table pet(name text)");
			SQLiteDataBase db = new SQLiteDataBase(path);
			db.ExeNonQuery("insert into person values (1, 'ann', 30)");

			List<string> list = new List<string>();
			// Fills pet with 5001 rows, p0 to p5000, through one list call.
			for (int i = 0; i < 5001; i++)
				list.Add(string.Format("insert into pet values ('p{0}');", i));
			db.ExeNonQuery(list);
			Assert.Equal("5001", db.ExcDataTable("select count(*) as n from pet", "pet").Rows[0][0]);
			//--- a failing statement in a full batch or in the last one is raised, and its batch is not written
			list[4999] = "insert into nosuch values (1);";
			Assert.Throws<DatabaseAdapter.SQLiteException>(() => db.ExeNonQuery(list));
			Assert.Throws<DatabaseAdapter.SQLiteException>(() => db.ExeNonQuery(new List<string> { "insert into pet values ('q');", "insert into nosuch values (1);" }));
			// Still 5001: neither failing list added a row, not even 'q', which came before the
			// failing insert in its list.
			Assert.Equal("5001", db.ExcDataTable("select count(*) as n from pet", "pet").Rows[0][0]);

			DataTable person = db.GetTableByName("person");
			Assert.Equal("person", person.TableName);
			Assert.Equal("ann", person.Rows[0]["name"]);
			// xUnit's Throws wants the exact type, so a missing table raises a plain Exception,
			// not SQLiteException.
			Assert.Throws<Exception>(() => db.GetTableByName("nosuch"));

			//--- an empty result still gets the table's columns
			DataTable empty = db.ExcDataTable("select * from person where id = 99", "person");
			// Columns id, name and age come from the table even with zero rows.
			Assert.Equal(3, empty.Columns.Count);

			DataSet set = db.FillDataSet();
			// One DataTable for each created table, person and pet.
			Assert.Equal(2, set.Tables.Count);
			Assert.Equal(5001, set.Tables["pet"].Rows.Count);
		}

		[Fact]
		public void DbStructReadsTheSchema()
		{
			SQLiteDataBase db = new SQLiteDataBase(NewSqlite2File(Person));
			SQLiteTable table = db.DbStruct["person"];
			Assert.Equal(new[] { "id", "name", "age" }, new[] { table.FieldList[0].FieldName, table.FieldList[1].FieldName, table.FieldList[2].FieldName });
			Assert.Equal(new[] { "integer", "varchar(20)", "int" }, new[] { table.FieldList[0].Type, table.FieldList[1].Type, table.FieldList[2].Type });
			Assert.True(table.FieldList[0].NotNull);
			Assert.False(table.FieldList[1].NotNull);
			// The default keeps its quotes as written in the create statement.
			Assert.Equal("'none'", table.FieldList[1].Default);
			// The remark is the text after --, leading space included.
			Assert.Equal(" key, given by hand", table.FieldList[0].Remark);
			// An unknown name gives null rather than throwing.
			Assert.Null(db.DbStruct["nosuch"]);

			//--- inline primary key and unique, and a name holding "unique", are fields; a table constraint ends them
			db = new SQLiteDataBase(NewSqlite2File("create table k(id integer primary key, email text unique, unique_no int, age int, unique (email, age))"));
			// unique_no stays a field though it starts with unique, and the closing unique (email,
			// age) adds none, giving four fields.
			Assert.Equal(new[] { "id", "email", "unique_no", "age" }, db.DbStruct["k"].FieldList.Select(f => f.FieldName));
		}

		[Fact]
		public void SaveDataTableWritesAddedModifiedAndDeletedRows()
		{
			// Starts with ids 1, 2, 4 and 5; ids 4 and 5 have a null age and id 5 an empty name,
			// so the update and delete below must match rows holding nulls.
			string path = NewSqlite2File(Person + ";create table pet(name text);insert into person values (1, 'ann', 30);insert into person values (2, 'bob', 40);insert into person values (4, 'dee', null);insert into person values (5, '', null)");
			SQLiteDataBase db = new SQLiteDataBase(path);
			DataTable person = db.GetTableByName("person");
			DataTable pet = db.GetTableByName("pet");
			person.Rows[0]["age"] = "31";
			person.Rows[1].Delete();
			person.Rows[2]["name"] = "di";
			person.Rows[3].Delete();
			person.Rows.Add("3", "cy", "50");
			person.Rows.Add("6", "", DBNull.Value);
			pet.Rows.Add("rex");
			// Row states drive the writes: 4 rows, minus 2 deleted, plus 2 added, leaves ids 1, 3,
			// 4 and 6.
			db.SaveDataTable(new[] { person, pet });

			DataTable after = db.ExcDataTable("select id, name, age from person order by id", "person");
			Assert.Equal(4, after.Rows.Count);
			Assert.Equal(new object[] { "1", "ann", "31" }, after.Rows[0].ItemArray);
			Assert.Equal(new object[] { "3", "cy", "50" }, after.Rows[1].ItemArray);
			//--- a null column is written as null, and found by the update and the delete
			Assert.Equal(new object[] { "4", "di", DBNull.Value }, after.Rows[2].ItemArray);
			Assert.Equal(new object[] { "6", "", DBNull.Value }, after.Rows[3].ItemArray);
			// Ids 4 and 6 keep a null age, so the count is 2.
			Assert.Equal("2", db.ExcDataTable("select count(*) from person where age is null", "person").Rows[0][0]);
			Assert.Equal("rex", db.GetTableByName("pet").Rows[0][0]);

			// An unnamed table and a name not in the database are both refused with a plain
			// Exception.
			Assert.Throws<Exception>(() => db.SaveDataTable(new DataTable()));
			Assert.Throws<Exception>(() => db.SaveDataTable(new DataTable("nosuch")));
		}

		[Fact]
		public void SaveDataTableLetsSqliteGiveTheIntegerKey()
		{
			// The key is declared as a table constraint on its own line, and DbStruct still
			// reports id as PrimaryKey.
			SQLiteDataBase db = new SQLiteDataBase(NewSqlite2File("create table t(\n id integer,\n name text,\n primary key (id)\n);insert into t values (7, 'a')"));
			Assert.Equal("id", db.DbStruct["t"].PrimaryKey);

			DataTable t = db.GetTableByName("t");
			t.Rows.Add("-1", "b");
			db.SaveDataTable(t);
			// The -1 given in the row is not stored; id comes out as 8, one past the existing 7.
			Assert.Equal("8", db.ExcDataTable("select id from t where name = 'b'", "t").Rows[0][0]);
		}

		[Fact]
		public void SQLiteDBRaisesSqliteMessages()
		{
			string path = NewSqlite2File(null);
			using (SQLiteDB db = new SQLiteDB(path))
			{
				DatabaseAdapter.SQLiteException e = Assert.Throws<DatabaseAdapter.SQLiteException>(() => db.GetTableBySQL("select * from nosuch"));
				// The exception message is SQLite's text as is.
				Assert.Equal("no such table: nosuch", e.Message);
				e = Assert.Throws<DatabaseAdapter.SQLiteException>(() => db.ExecuteSQL("insert into nosuch values (1)", null));
				Assert.Equal("no such table: nosuch", e.Message);
			}

			string plain = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
			File.WriteAllText(plain, "not a database\n");
			// A file without the header fails already in the constructor.
			Assert.Throws<DatabaseAdapter.SQLiteException>(() => new SQLiteDB(plain));
		}
	}
}
