/*
 * Wraps one SQLite database file so callers can run queries and write DataTable edits back as
 * generated SQL. Every query or statement opens a new SQLiteDB handle through Open and closes it
 * in a finally block, so no connection stays open between calls. The schema comes lazily from
 * SQLiteStruct, which reads sqlite_master through a second instance of this class. The schema is
 * used to check table names, to give empty results their columns and to recognise integer keys.
 * SaveDataTable turns each added, deleted or modified row into its own insert, delete or update
 * built from literal values.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.IO;

namespace DatabaseAdapter
{
    public class SQLiteDataBase:IDisposable
    {
        private string m_connectionstring;
        /// <summary>
        /// 连接字符串
        /// </summary>
        public string ConnectionString { get { return m_connectionstring; } }

        /// <summary>
        /// Open and Close set this field, and the State getter overrides it whenever no handle
        /// exists.
        /// </summary>
        private ConnectionState m_state;

        /// <summary>
        /// 底层数据库对象
        /// </summary>
        private SQLiteDB m_sqliteDB;

        /// <summary>
        /// 数据库状态
        /// </summary>
        public ConnectionState State
        {
            get
            {
                // A null handle means the object was never opened or was disposed, so Closed is
                // reported whatever m_state holds.
                if (m_sqliteDB == null)
                    m_state = ConnectionState.Closed;
                return m_state;
            }
        }

        private SQLiteDataBase() { m_state = ConnectionState.Closed; }

        private SQLiteStruct m_dbstruct;
        /// <summary>
        /// 数据库结构
        /// </summary>
        public SQLiteStruct DbStruct
        {
            get
            {
                // Built on first use and then cached. Building it queries sqlite_master through a
                // separate instance, so this instance never sees later schema changes.
                if (m_dbstruct == null)
                    m_dbstruct = new SQLiteStruct(this.ConnectionString);
                return m_dbstruct;
            }
        }

        /// <summary>
        /// 构造一个数据库连接->构造时的数据库连接字符串或文件路径。
        /// </summary>
        /// <param name="connectionString">数据连接的路径</param>
        public SQLiteDataBase(string connectionString) : this()
        {
            // Only an existing file path is accepted; the value is used as a path, not parsed as a
            // connection string.
            if (connectionString == null || !File.Exists(connectionString))
                throw new Exception("db file is not exists:" + connectionString);

            this.m_connectionstring = connectionString;
        }

        #region 对象操作
        /// <summary>
        /// 打开对象
        /// </summary>
        public void Open()
        {
            if (State == ConnectionState.Closed)
            {
                // Each open creates a new handle; the handle kept after Close is replaced, not
                // reused.
                m_sqliteDB = new SQLiteDB(this.ConnectionString);
                m_state = ConnectionState.Open;
            }
        }

        /// <summary>
        /// 关闭
        /// </summary>
        public void Close()
        {
            if (State != ConnectionState.Closed)
            {
                m_sqliteDB.Close();
                m_state = ConnectionState.Closed;
            }
        }

        /// <summary>
        /// 销毁对象,一旦调用对象释放，则该对象实例无法再被利用
        /// </summary>
        public void Dispose()
        {
            // Closes first, then releases the handle and clears the path and cached schema, which
            // leaves the instance with no file to reopen.
            this.Close();

            if (m_sqliteDB != null)
            {
                m_sqliteDB.Dispose();
                m_connectionstring = null;
                m_dbstruct = null;
                m_sqliteDB = null;
            }
        }

        /// <summary>
        /// 析构函数父类调用
        /// </summary>
        ~SQLiteDataBase()
        {
            this.Close();

            this.Dispose();
        }
        #endregion

        #region 数据库执行
        /// <summary>
        /// 执行sqlite
        /// </summary>
        /// <param name="sql">数据库操作语句</param>
        /// <param name="tableName">数据库表名</param>
        /// <returns>返回数据库结构</returns>
        public DataTable ExcDataTable(string sql, string tableName)
        {
            try
            {
                this.Open();
                DataTable tab = m_sqliteDB.GetTableBySQL(sql);
                // A result with neither rows nor columns gets the schema's columns. sqlite_master
                // is excluded because SQLiteStruct loads the schema through this method, and
                // asking DbStruct here would start building yet another schema.
                if (tab.Rows.Count == 0 && tab.Columns.Count == 0 && tableName != SQLiteStruct.SQLiteMASTER)
                    FillNullTable(tab, this.DbStruct[tableName]);
                // The name is set so that SaveDataTable can later find this table's schema entry.
                tab.TableName = tableName;
                return tab;
            }
            finally
            {
                this.Close();
            }
        }

        /// <summary>
        /// 进行非查询语句的执行操作
        /// </summary>
        /// <param name="sql">数据库操作语句</param>
        public void ExeNonQuery(string sql)
        {
            try
            {
                this.Open();

                m_sqliteDB.ExecuteSQL(sql, new object());
            }
            catch (Exception err)
            {
                throw err;
            }
            finally
            {
                this.Close();
            }
        }

        /// <summary>
        /// 进行非查询语句的执行操作
        /// </summary>
        /// <param name="sqlList">数据库操作语句</param>
        public void ExeNonQuery(List<string> sqlList)
        {
            #region

            // Statements are joined as given, so each must end with its own semicolon. Every 5000
            // statements go out as one begin/commit batch: 12000 statements run as batches after
            // the 5000th and 10000th statements, then a last batch with the other 2000.
            string sql = "begin;";//加入事物，提高效率
            for (int i = 0; i < sqlList.Count; ++i)
            {
                sql += sqlList[i];
                if ((i + 1) % 5000 == 0)
                {
                    sql += "commit;";
                    this.ExeNonQuery(sql);
                    sql = "begin;";
                }
            }

            // sql is at least "begin;" here, so this branch always runs; when the count is zero or
            // a multiple of 5000 it sends "begin;commit;".
            if (!string.IsNullOrEmpty(sql))
            {
                sql += "commit;";
                this.ExeNonQuery(sql);
            }

            #endregion
        }

        /// <summary>
        /// Splits a script on semicolons and runs each statement separately. Fragments are joined
        /// back until the next fragment starts with a known keyword. Example: "insert into t
        /// values('a;b');commit" splits into "insert into t values('a", "b')" and "commit"; the
        /// first two rejoin into one insert and the commit is skipped.
        /// </summary>
        protected void test(string sql)
        {
            #region

            string[] sqlarr = sql.Split(";".ToCharArray());
            for (int i = 0; i < sqlarr.Length; ++i)
            {
                string txt = sqlarr[i];
                bool flag = false;
                for (int j = 1; i + j < sqlarr.Length && !flag; ++j)
                {
                    string t = sqlarr[i + j];
                    // Only the first 11 lowercased characters of the next fragment are checked, so
                    // a keyword counts only near its start.
                    string st = t.Substring(0, t.Length > 11 ? 11 : t.Length).ToLower();
                    if (st.Contains("commit") || st.Contains("insert") || st.Contains("update")
                        || st.Contains("delete") || st.Contains("create") || st.Contains("drop") || st.Contains("select") ||st.Contains("begin"))
                    {
                        flag = true;
                        // The outer ++i then lands on the keyword fragment.
                        i = i + j - 1;//将游标向前调到该sql
                    }
                    else
                        txt = txt + ";" + sqlarr[i + j];
                }

                string result = txt.Substring(0, txt.Length > 8 ? 8 : txt.Length).ToLower();
                // Begin and commit fragments are not run; each remaining statement gets its own
                // open and close.
                if (!result.Contains("begin") && !result.Contains("commit"))
                {
                    try
                    {
                        this.ExeNonQuery(txt);
                    }
                    catch (Exception err)
                    {
                        throw err;
                    }
                }
            }

            #endregion
        }
        #endregion

        #region 获取datatable
        /// <summary>
        /// 获取给定表的所有数据
        /// </summary>
        /// <param name="tableName">表名</param>
        /// <returns>返回DataTable类型的数据结构</returns>
        public DataTable GetTableByName(string tableName)
        {
            // The schema lookup is case-sensitive, but sqlite_master in any case passes. The name
            // goes into the query text as is.
            if (this.DbStruct[tableName] == null && tableName.ToLower() != SQLiteStruct.SQLiteMASTER)
                throw new Exception("Table not exists in " + ConnectionString);
            string sql = string.Format("select * from {0}", tableName);
            DataTable tab = this.ExcDataTable(sql, tableName);
            return tab;
        }
        #endregion

        #region 获取表中一天数据
        /// <summary>
        /// 存储DataTable的修改
        /// </summary>
        /// <param name="table">给定的DataTable</param>
        public void SaveDataTable(DataTable table)
        {
            if (table.TableName == string.Empty)
                throw new Exception("table the TableName is null can not save");
            if (this.DbStruct[table.TableName] == null)
                throw new Exception(string.Format("Table {0} not exists in {1}", table.TableName, this.ConnectionString));

            foreach (DataRow row in table.Rows)
            {
                // Unchanged and Detached rows produce no statement. Each row runs with its own
                // open and close, so rows saved before an exception stay written.
                switch (row.RowState)
                {
                    case DataRowState.Added:
                        this.InsertRow(row);
                        break;
                    case DataRowState.Deleted:
                        this.DeleteRow(row);
                        break;
                    case DataRowState.Modified:
                        this.ModifyRow(row);
                        break;
                }
            }
            // Removes Deleted rows and marks the rest Unchanged; this is not reached if any
            // statement throws.
            table.AcceptChanges();
        }

        /// <summary>
        /// 存储多个DataTable的修改
        /// </summary>
        /// <param name="tablist">给定的DataTable</param>
        public void SaveDataTable(DataTable[] tablist)
        {
            for (int i = 0; i < tablist.Length; i++)
                this.SaveDataTable(tablist[i]);
        }

        /// <summary>
        /// 执行插入操作
        /// </summary>
        /// <param name="row">给定的DataRow</param>
        private void InsertRow(DataRow row)
        {
            DataTable tab = row.Table;
            DataColumnCollection columns = tab.Columns;
            string names = "";
            string values = "";
            for (int i = 0; i < columns.Count; i++)
            {
                names += columns[i].ColumnName + ",";
                // Every value is written as quoted text with single quotes doubled; DBNull becomes
                // null.
                string value = row[i].ToString().Replace("'", "''");
                SQLiteTable sqliteTable = this.DbStruct[tab.TableName];
                // An integer-typed primary key holding -1 is written as null so that SQLite
                // assigns the key. Example: key id INTEGER = -1 and name 'x' gives values
                // (null,'x').
                if (sqliteTable != null && sqliteTable.KeyField != null
                    && sqliteTable.KeyField.FieldName.ToLower() == columns[i].ColumnName.ToLower()
                    && sqliteTable.KeyField.Type.ToLower().IndexOf("integer") >= 0
                    && value == "-1")
                {
                    values += "null,";
                }
                else
                {
                    values += row[i] is DBNull ? "null," : string.Format("'{0}',", value);
                }
            }
            // Both lists end with a comma after the loop, and that comma is cut before formatting.
            if (names != string.Empty && values != string.Empty)
            {
                if (names.EndsWith(","))
                    names = names.Substring(0, names.Length - 1);
                if (values.EndsWith(","))
                    values = values.Substring(0, values.Length - 1);
                string sql = string.Format("insert into {0} ({1}) values ({2})", tab.TableName, names, values);
                this.ExeNonQuery(sql);
                row.AcceptChanges();
            }
        }

        /// <summary>
        /// 执行删除操作
        /// </summary>
        /// <param name="row">给定的DataRow</param>
        private void DeleteRow(DataRow row)
        {
            DataTable tab = row.Table;
            DataColumnCollection columns = tab.Columns;
            string kvs = "";
            for (int i = 0; i < columns.Count; i++)
            {
                // Deleted rows hold only the Original version. The WHERE clause matches every
                // column's original value, so all identical rows are deleted.
                kvs += row[i, DataRowVersion.Original] is DBNull ? string.Format("{0} is null and ", columns[i].ColumnName) : string.Format("{0}='{1}' and ", columns[i].ColumnName, row[i, DataRowVersion.Original].ToString().Replace("'", "''"));
            }
            if (kvs != string.Empty)
            {
                // Removes the final "and " (4 characters), which leaves a trailing space.
                kvs = kvs.Substring(0, kvs.Length - 4);
                string sql = string.Format("delete from {0} where {1}", tab.TableName, kvs);
                this.ExeNonQuery(sql);
            }
        }

        /// <summary>
        /// 执行修改操作
        /// </summary>
        /// <param name="row">给定的DataRow</param>
        private void ModifyRow(DataRow row)
        {
            DataTable tab = row.Table;
            DataColumnCollection columns = tab.Columns;
            bool isUpdateValue = false;
            string keys = "";
            string kvs = "";
            // SET uses every current value and WHERE every original value, so the row is found as
            // it was read.
            for (int i = 0; i < columns.Count; i++)
            {
                kvs += row[i, DataRowVersion.Current] is DBNull ? string.Format("{0}=null,", columns[i].ColumnName) : string.Format("{0}='{1}',", columns[i].ColumnName, row[i, DataRowVersion.Current].ToString().Replace("'", "''"));
                keys += row[i, DataRowVersion.Original] is DBNull ? string.Format("{0} is null and ", columns[i].ColumnName) : string.Format("{0}='{1}' and ", columns[i].ColumnName, row[i, DataRowVersion.Original].ToString().Replace("'", "''"));
                // Values are compared by their string form, so values that print the same count as
                // unchanged.
                if (!isUpdateValue && row[i, DataRowVersion.Current].ToString() != row[i, DataRowVersion.Original].ToString())
                {
                    isUpdateValue = true;
                }
            }
            if (!isUpdateValue)
            {
                row.AcceptChanges();
                return;
            }
            if (kvs != string.Empty && keys != string.Empty)
            {
                kvs = kvs.Substring(0, kvs.Length - 1);
                // Cuts the trailing comma from SET and the trailing " and " (5 characters) from
                // WHERE.
                keys = keys.Substring(0, keys.Length - 5);
                string sql = string.Format("update {0} set {1} where {2}", tab.TableName, kvs, keys);
                this.ExeNonQuery(sql);
                row.AcceptChanges();
            }
        }

        /// <summary>
        /// 填充空数据表
        /// </summary>
        /// <param name="tab">DataTable类型的数据表</param>
        /// <param name="st">数据库表结构</param>
        private void FillNullTable(DataTable tab, SQLiteTable st)
        {
            if (tab == null)
                tab = new DataTable();
            // With no schema entry the table keeps no columns; added columns get the DataColumn
            // default type, string.
            if (st == null)
                return;
            for (int i = 0; i < st.FieldList.Count; i++)
            {
                tab.Columns.Add(st.FieldList[i].FieldName);
            }
        }

        /// <summary>
        /// 获取一个DataSet
        /// </summary>
        /// <returns>获取后的DataSet</returns>
        public DataSet FillDataSet()
        {
            DataSet ds = new DataSet();
            // Runs one select per table in the cached schema, in schema list order.
            foreach (SQLiteTable st in this.DbStruct.TableList)
            {
                DataTable tab = this.GetTableByName(st.TableName);
                ds.Tables.Add(tab);
            }
            return ds;
        }

        #endregion


    }
}
