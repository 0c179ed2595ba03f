/*
 * Turns the CREATE TABLE text stored in sqlite_master into a SQLiteTable with its fields. The text
 * is split at the first parenthesis: the head gives the table name, and the body is cut into
 * comma-ended column pieces, each parsed into a SQLiteField. Commas inside -- comments are first
 * swapped for the marker $_$ so they do not split a column, and they are restored in remarks and
 * key names. Parsing of the body stops at the first table-level UNIQUE, FOREIGN KEY or PRIMARY KEY
 * clause.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace DatabaseAdapter
{
    public class SqlParser
    {
        public SQLiteTable ParseSQLiteTable(string sql)
        {
            SQLiteTable st = new SQLiteTable();
            sql = sql.Replace("\r", "");

            int startIndex = sql.IndexOf("(");

            string txt_head = sql.Substring(0, startIndex);
            string txt_columns = sql.Substring(startIndex, sql.Length - txt_head.Length);

            // Line breaks are removed so that the name can be split off by spaces.
            this.ParseSQLiteCreateTableHead(st, txt_head.Trim().Replace("\n", ""));
            this.ParseSQLiteCreateTableColumns(st, txt_columns);

            return st;
        }

        #region 解析sql
        private void ParseSQLiteCreateTableHead(SQLiteTable st, string txt_head)
        {
            txt_head = SqlParserTools.TrimStartAndEnd(txt_head);
            // The last token becomes the name, so "CREATE TABLE IF NOT EXISTS t" gives "t"; any
            // quotes around the name are kept.
            string[] items = SqlParserTools.Split(txt_head, " ");
            //items[0] == CREATE
            //items[1] == TABLE
            //items[2] == TABLENAME
            st.TableName = items[items.Length - 1];
        }

        private void ParseSQLiteCreateTableColumns(SQLiteTable st, string columns)
        {
            string txt_columns = columns;
            //sqlite中是可以使用tab分隔sql关键字
            //这里将是tab替换为一个空格
            txt_columns = txt_columns.Replace("\t", " ");

            int firstIndex = txt_columns.IndexOf("(");
            // Keeps only the text between the first "(" and the last ")", so parentheses inside
            // types such as NUMBER(3) stay intact.
            txt_columns = txt_columns.Substring(firstIndex + "(".Length, txt_columns.Length - firstIndex - "(".Length);

            int lastIndex = txt_columns.LastIndexOf(")");
            txt_columns = txt_columns.Substring(0, lastIndex);

            txt_columns = SqlParser.ReplaceComma(txt_columns, "--");
            while (txt_columns.Length > 0)
            {
                int index = txt_columns.IndexOf(",");
                string txt = "";
                if (index >= 0)
                {
                    // Each piece keeps its trailing comma, which ParseSQLiteField strips later.
                    txt = txt_columns.Substring(0, index + 1);
                    txt_columns = txt_columns.Substring(txt.Length, txt_columns.Length - txt.Length);
                }
                else
                {
                    txt = txt_columns;
                    txt_columns = "";
                }

                // Constraint clauses follow the columns, so the first UNIQUE or FOREIGN KEY clause
                // ends the column list.
                if (Regex.IsMatch(txt, @"^\s*(constraint\s+\S+\s+)?(unique|foreign\s+key)\b", RegexOptions.IgnoreCase))
                {
                    break;
                }
                else if (Regex.IsMatch(txt, @"^\s*(constraint\s+\S+\s+)?primary\s+key\b", RegexOptions.IgnoreCase))
                {
                    // A key declared inline on a column does not match here, so it leaves
                    // PrimaryKey null.
                    this.ParsePrimaryKey(st, txt);
                    return;//就是指到该行结束处了。
                }
                #region 解析带注释
                // A comment placed after a column's comma sits at the start of the remaining text.
                // If it comes before the next comma, the text up to its newline moves into this
                // piece: "id integer, -- key\n name text" gives the piece "id integer, -- key\n".
                if (txt_columns.IndexOf("--") >= 0)
                {
                    if (txt_columns.IndexOf("--") < txt_columns.IndexOf(",")
                        || txt_columns.IndexOf(",") < 0)
                    {
                        int ri = txt_columns.IndexOf("\n");
                        string tx = txt_columns.Substring(0, ri + 1);
                        txt += tx;
                        txt_columns = txt_columns.Substring(ri + 1, txt_columns.Length - tx.Length);
                    }

                }
                #endregion
                SQLiteField sf = new SQLiteField();
                sf.TableName = st.TableName;
                this.ParseSQLiteField(sf, txt);
                st.FieldList.Add(sf);
            }
        }

        /// <summary>
        /// Replaces the commas in each -- comment, up to its line end, with $_$. Example: "-- id,
        /// name" becomes "-- id$_$ name".
        /// </summary>
        private static string ReplaceComma(string txt_columns, string sign)
        {
            int lastPosition = txt_columns.IndexOf(sign, StringComparison.InvariantCultureIgnoreCase);
            List<string> retList = new List<string>();
            while (lastPosition >= 0)
            {
                int endPosition = txt_columns.IndexOf("\n", lastPosition);
                if (endPosition >= 0)
                    retList.Add(txt_columns.Substring(lastPosition, endPosition - lastPosition));
                else
                    retList.Add(txt_columns.Substring(lastPosition, txt_columns.Length - lastPosition));
                if (endPosition < 0)
                    break;
                lastPosition = txt_columns.IndexOf(sign, endPosition + 1);
            }
            foreach (string str in retList)
            {
                string txt = str.Replace(",", "$_$");
                txt_columns = txt_columns.Replace(str, txt);
            }
            return txt_columns;
        }

        private int ParsePrimaryKey(SQLiteTable st, string txt)
        {
            // Takes the text between the first "(" and the first ")" as the key; if either is
            // missing, the key is set to empty.
            int firstIndex = txt.IndexOf("(");
            int lastIndex = txt.IndexOf(")");
            if (firstIndex < 0 || lastIndex < 0)
            {
                st.PrimaryKey = "";
                return 1;
            }
            string primaryKey = txt.Substring(firstIndex + "(".Length, lastIndex - firstIndex - ")".Length).Replace("\n", "").Trim();
            st.PrimaryKey = primaryKey.Replace("$_$", ",");
            return 2;
        }

        private void ParseSQLiteField(SQLiteField sf, string txt)
        {
            string txt_field = txt;

            #region 解析备注 备注要从前往后解析
            string txt_remark = "";
            // Each comment, from -- to its newline, is cut from the field text and added to Remark
            // without the dashes and newline, joined by ";". Example: "id integer, -- key\n" gives
            // Remark " key".
            int index = txt_field.IndexOf("--");
            while (index >= 0)
            {
                int lastIndex = txt_field.IndexOf("\n", index);
                if (lastIndex > index)
                    txt_remark = txt_field.Substring(index, lastIndex - index + 1);
                else
                    txt_remark = txt_field.Substring(index);
                txt_field = txt_field.Replace(txt_remark, "");
                sf.Remark = sf.Remark + txt_remark.Substring(2, lastIndex - index - 2) + ";";
                index = txt_field.IndexOf("--");
            }
            // With no comment, Remark ends up empty; otherwise the last ";" is trimmed and marker
            // commas are restored.
            if (String.IsNullOrEmpty(sf.Remark))
                sf.Remark = txt_remark;
            else
            {
                sf.Remark = sf.Remark.Substring(0, sf.Remark.Length - 1);
                sf.Remark = sf.Remark.Replace("$_$", ",");
            }
            #endregion

            while (txt_field.IndexOf("\n") >= 0)
                txt_field = txt_field.Replace("\n", "");
            txt_field = SqlParserTools.TrimStartAndEnd(txt_field);//去前后空格
            // Commas are removed everywhere, including inside types such as DECIMAL(10,2).
            txt_field = txt_field.Replace(",", "");
            // The first token is the name and the second is the type. NOT NULL is searched for in
            // the original piece, so a match inside a comment also counts.
            string[] items = SqlParserTools.Split(txt_field, " ");
            //xh NUMBER(3) NOT NULL DEFAULT 0
            sf.FieldName = items[0].Trim();
            if (items.Length > 1)
                sf.Type = items[1];
            else sf.Type = "";
            if (txt.ToLower().IndexOf("not null") >= 0)
                sf.NotNull = true;
            sf.Default = "";
            // The token after DEFAULT is kept as written, quotes included; if DEFAULT appears more
            // than once, the last one wins.
            for (int i = 0; i < items.Length; i++)
            {
                if (items[i].ToLower() == "default")
                {
                    sf.Default = items[i + 1];
                }
            }
        }
        #endregion 解析sql
    }

    public class SqlParserTools
    {
        //去掉字符串两端空格
        public static string TrimStartAndEnd(string txt)
        {
            // Only space characters are removed; tabs and newlines stay.
            while (txt.StartsWith(" "))
            {
                txt = txt.Substring(1, txt.Length - 1);
            }
            while (txt.EndsWith(" "))
            {
                txt = txt.Substring(0, txt.Length - 1);
            }
            return txt;
        }

        public static string[] Split(string txt, string separator)
        {
            List<string> retList = new List<string>();
            // Splits on each character of separator and drops empty pieces, so a run of spaces
            // yields no empty tokens.
            string[] items = txt.Split(separator.ToCharArray());
            for (int j = 0; j < items.Length; j++)
                if (items[j] != separator && items[j] != string.Empty)
                    retList.Add(items[j]);
            return retList.ToArray();
        }
    }

    /// <summary>
    /// Contract for running a statement, or reading a table, given a database file path and SQL.
    /// </summary>
    interface DatabaseInterface
    {
        void exec(string dbFilePath, string sql);
        System.Data.DataTable getTable(string dbFilePath, string sql);
    }
}
