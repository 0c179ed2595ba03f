/*
 * Reads the list of tables in an SQLite file once, in the constructor. It takes the sqlite_master
 * rows of type table and parses each stored CREATE statement with SqlParser. Later schema changes
 * are not picked up. SQLiteDataBase uses the list to check table names and to find a table's
 * columns and key.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;

namespace DatabaseAdapter
{
    public class SQLiteStruct:IDisposable
    {
        public const string SQLiteMASTER = "sqlite_master";

        protected string m_dbPath;
        /// <summary>
        /// 获取数据库路径
        /// </summary>
        public string DbPath
        {
            get { return m_dbPath; }
        }

        private IList<SQLiteTable> m_tableList;
        /// <summary>
        /// 获取表规划列表
        /// </summary>
        public IList<SQLiteTable> TableList
        {
            get { return m_tableList; }
        }

        /// <summary>
        /// 获取表规划
        /// </summary>
        /// <param name="tableName">表名</param>
        /// <returns>返回表规划</returns>
        public SQLiteTable this[string tableName]
        {
            get
            {
                // Linear, case-sensitive search by exact name; returns null when no table matches.
                foreach (SQLiteTable st in this.TableList)
                {
                    if (st.TableName == tableName)
                        return st;
                }
                return null;
            }
        }

        public SQLiteStruct(string connectionString)
        {
            this.m_dbPath = connectionString;
            if (connectionString == null || !File.Exists(connectionString))
                throw new Exception("db file is not exists");
            this.FillTableList();
        }

        /// <summary>
        /// 获取数据库主表
        /// </summary>
        /// <returns>返回DataTable的主表</returns>
        private DataTable GetMasterTable()
        {
            SQLiteDataBase db = new SQLiteDataBase(this.DbPath);
            // Passing the sqlite_master name keeps ExcDataTable from reading the schema that is
            // still being built.
            DataTable tab = db.ExcDataTable("select * from sqlite_master where type='table'", SQLiteMASTER);
            db.Close();
            return tab;
        }

        private void FillTableList()
        {
            if (m_tableList == null)
                m_tableList = new List<SQLiteTable>();
            DataTable tab = this.GetMasterTable();
            SqlParser sp = new SqlParser();
            foreach (DataRow row in tab.Rows)
            {
                // The sql column of each row holds that table's CREATE TABLE text.
                SQLiteTable st = sp.ParseSQLiteTable(row["sql"].ToString());
                m_tableList.Add(st);
            }
        }

        public void Dispose()
        {
            this.TableList.Clear();
        }
    }
}
