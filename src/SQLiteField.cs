/*
 * Holds one column as SqlParser fills it: its name, raw type text, default token, not-null flag,
 * the remarks taken from -- comments and the owning table's name. The class has no logic; each
 * property only stores what the parser sets.
 */
using System;

namespace DatabaseAdapter
{
    public class SQLiteField
    {
        private string m_fieldName;
        /// <summary>
        /// 获取或设置字段名称
        /// </summary>
        public string FieldName
        {
            get { return m_fieldName; }
            set { m_fieldName = value; }
        }

        /// <summary>
        /// Holds the second token of the column text as written, such as NUMBER(3), so the
        /// integer-key check matches it by substring.
        /// </summary>
        private string m_type;
        /// <summary>
        /// 获取或设置字段类型
        /// </summary>
        public string Type
        {
            get { return m_type; }
            set { m_type = value; }
        }

        private string m_default;
        /// <summary>
        /// 获取或设置字段默认值
        /// </summary>
        public string Default
        {
            get { return m_default; }
            set { m_default = value; }
        }

        private bool m_notNull;
        /// <summary>
        /// 获取或设置字段是否非空
        /// </summary>
        public bool NotNull
        {
            get { return m_notNull; }
            set { m_notNull = value; }
        }

        private string m_remark;
        /// <summary>
        /// 获取或设置备注
        /// </summary>
        public string Remark
        {
            get { return m_remark; }
            set { m_remark = value; }
        }

        private string m_tableName;
        /// <summary>
        /// 获取或设置表名
        /// </summary>
        public string TableName
        {
            get { return m_tableName; }
            set { m_tableName = value; }
        }
    }
}
