/*
 * Describes one table parsed from its CREATE statement: its name, its fields in declaration order
 * and the key named by a table-level PRIMARY KEY clause. KeyField resolves that key name to one of
 * the fields when it is asked for.
 */
using System;
using System.Collections.Generic;

namespace DatabaseAdapter
{
    public class SQLiteTable
    {
        private string m_tableName;
        /// <summary>
        /// 获取或设置表名
        /// </summary>
        public string TableName
        {
            get { return m_tableName; }
            set { m_tableName = value; }
        }

        private string m_primaryKey;
        /// <summary>
        /// 获取或设置表的主键名
        /// </summary>
        public string PrimaryKey
        {
            get { return m_primaryKey; }
            set { m_primaryKey = value; }
        }

        private SQLiteField keyField;
        /// <summary>
        /// 获取表的主键
        /// </summary>
        public SQLiteField KeyField
        {
            get
            {
                // PrimaryKey stays null unless a PRIMARY KEY clause was parsed. It may also be
                // empty or name no existing field, and then this returns null.
                if (PrimaryKey == null)
                    return null;
                // The match ignores case and is cached after the first hit; a miss is not cached,
                // so every call searches again.
                if (keyField == null)
                {
                    foreach (SQLiteField sf in this.FieldList)
                    {
                        if (sf.FieldName.ToLower() == this.PrimaryKey.ToLower())
                        {
                            keyField = sf;
                            break;
                        }
                    }
                }
                return keyField;
            }
        }

        private IList<SQLiteField> m_fieldList;
        /// <summary>
        /// 获取或设置表的字段列表
        /// </summary>
        public IList<SQLiteField> FieldList
        {
            get { return m_fieldList; }
            set { m_fieldList = value; }
        }

        /// <summary>
        /// 获取表的字段数
        /// </summary>
        public int FieldCount
        {
            get { return this.FieldList.Count; }
        }

        /// <summary>
        /// 构造一个新的数据库表
        /// </summary>
        public SQLiteTable()
        {
            this.m_fieldList = new List<SQLiteField>();
        }
    }
}
