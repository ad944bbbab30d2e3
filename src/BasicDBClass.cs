/*
 * Maps records of type T to one SQL Server table, building Insert, Select and Update statements by
 * reflection over the public fields marked with ColumnAttrib, and also runs raw SQL text. All
 * methods share one SqlConnection, one SqlCommand and one SqlDataAdapter bound to that command, so
 * each call overwrites CommandText and clears Parameters before it runs. Reads use the view name
 * when one was given and the table name otherwise, while inserts, updates and deletes use the
 * table name. After each call the connection is closed unless a transaction from TransactionBegin
 * is pending, so calls between TransactionBegin and TransactionCommit or TransactionRollback share
 * one open connection.
 */
using System;
using System.Data;
using System.Configuration;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Reflection;


namespace CommonLib
{
    /// <summary>
    /// BasicDB 的摘要描述
    /// </summary>
    public class BasicDBClass<T> : BaseDBI<T>, IDisposable
    {

        // Private and Protected Members
        #region Private and Protected Members
        protected SqlConnection m_DbConnection;
        /// <summary>
        /// Shared by every method: its CommandText, Parameters and Transaction are set or read on
        /// each call, so two statements running at once on one instance would overwrite each
        /// other's text and parameters.
        /// </summary>
        protected SqlCommand m_DbCommand;
        /// <summary>
        /// Built on m_DbCommand, so FillSchema and Fill run whatever text and parameters were last
        /// placed on that command.
        /// </summary>
        protected SqlDataAdapter m_DbDataAdapter;
        /// <summary>
        /// Both hold names already wrapped in brackets; m_TableViewName stays empty unless the
        /// two-name constructor is used, and that empty value is what sends reads back to
        /// m_TableName.
        /// </summary>
        protected string m_TableName = string.Empty, m_TableViewName = string.Empty;
        #endregion

        #region  BasicDBClass
        /// <summary>
        /// Basic Construct
        /// </summary>
        public BasicDBClass(string TableName)
        {
            // Brackets are added here, so callers pass a bare name: Orders is stored as [Orders],
            // and a name that already has brackets would get a second pair.
            m_TableName = '[' + TableName + ']';
            // Nothing is opened here; the connection opens on first use, in OpenConnection or
            // TransactionBegin.
            m_DbConnection = new SqlConnection(ConnStr.connStr);
            m_DbCommand = new SqlCommand();
            m_DbCommand.Connection = m_DbConnection;
            m_DbDataAdapter = new SqlDataAdapter(m_DbCommand);
        }
        /// <summary>
        /// BasicDBClass
        /// </summary>
        /// <param name="TableName">資料庫中表格名稱</param>
        public BasicDBClass(string TableName, string TableViewName)
        {
            m_TableName = '[' + TableName + ']';
            // The view, when given, is read by SelectRecords, SelectAllRecords, SelectRecordByID
            // and GetTableName, while inserts, updates and deletes still go to m_TableName.
            m_TableViewName = '[' + TableViewName + ']';
            m_DbConnection = new SqlConnection(ConnStr.connStr);

            m_DbCommand = new SqlCommand();
            m_DbCommand.Connection = m_DbConnection;
            m_DbDataAdapter = new SqlDataAdapter(m_DbCommand);
        }
        #endregion

        #region TransactionBegin
        /// <summary>
        /// Transaction Begin
        /// </summary>
        public void TransactionBegin()
        {
            // Open is called without the state check in OpenConnection, so this expects a closed
            // connection, since SqlConnection.Open throws on one that is already open. The
            // connection then stays open, because every data method closes it only while
            // Transaction is null.
            m_DbConnection.Open();
            m_DbCommand.Transaction = m_DbConnection.BeginTransaction();
        }
        #endregion

        #region TransactionCommit
        /// <summary>
        /// TransactionCommit
        /// </summary>
        /// <returns>傳回 bool</returns>
        public bool TransactionCommit()
        {
            // Returns false without touching the database when no transaction is pending, for
            // example on a second Commit after the first.
            if (m_DbCommand.Transaction != null)
            {
                m_DbCommand.Transaction.Commit();
                // Clearing the transaction lets the next data method close the connection again;
                // the connection itself is left open here.
                m_DbCommand.Transaction = null;
                return true;
            }
            else
                return false;
        }
        #endregion

        #region TransactionRollback
        /// <summary>
        /// TransactionRollback
        /// </summary>
        /// <returns>傳回 bool</returns>
        public bool TransactionRollback()
        {

            // Same pattern as TransactionCommit: false when nothing is pending; otherwise the work
            // done since TransactionBegin is undone, and the connection stays open until the next
            // data method closes it or Dispose runs.
            if (m_DbCommand.Transaction != null)
            {
                m_DbCommand.Transaction.Rollback();
                m_DbCommand.Transaction = null;
                return true;
            }
            else
                return false;
        }
        #endregion

        #region TableName
        /// <summary>
        /// 資料表名稱
        /// </summary>
        public string TableName
        {
            set
            {
                // The setter brackets the value, so assigning Orders makes the getter return
                // [Orders], not the text that was assigned.
                m_TableName = '[' + value + ']';
            }
            get
            {
                return m_TableName;
            }
        }
        #endregion

        #region OpenConnection
        /// <summary>
        /// Open Connection
        /// </summary>
        /// <returns></returns>
        protected bool OpenConnection()
        {
            // Any exception from Open is swallowed and reported only as false; callers that check
            // it then return false, -1 or an empty table instead of raising an error.
            try
            {
                // A connection that is already open, such as one held by a transaction, is reused
                // as it is.
                if (m_DbConnection.State != ConnectionState.Open)
                {
                    m_DbConnection.Open();
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
        #endregion

        #region MarkInsertSql
        /// <summary>
        /// MarkInsert Sql
        /// </summary>
        /// <param name="Record"></param>
        /// <param name="Sql"></param>
        /// <param name="SqlParameters"></param>
        private void MarkInsertSql(T Record, out string Sql, out SqlParameter[] SqlParameters)
        {
            List<SqlParameter> TempListSqlParameter = new List<SqlParameter>();
            string ColumnNames = "", ColumnParameter = "";
            SqlParameters = null;

            // 透過反射將傳入的物件做分析
            Type ObjectType = Record.GetType();
            // GetFields returns public fields only, so properties and non-public fields never
            // become columns.
            FieldInfo[] ObjectFields = ObjectType.GetFields();

            // 透過迴圈取出物件中有 ColumnAttrib 的欄位屬性
            foreach (FieldInfo Member in ObjectFields)
            {
                object[] attribs = Member.GetCustomAttributes(true);

                foreach (Attribute FieldAttribute in attribs)
                {
                    ColumnAttrib attrib = FieldAttribute as ColumnAttrib;

                    // 取出欄位屬性名稱作為 SQL 欄位名稱
                    if (attrib != null && !attrib.IsViewColumn)
                    {
                        // Value-type fields box to a non-null object, so an int 0 or a default
                        // DateTime is still inserted; only null references and empty Nullable
                        // values are left out of the statement.
                        object ObjectValue = Member.GetValue(Record);

                        if (ObjectValue != null)
                        {
                            // A column named ID in any letter case is skipped, leaving its value
                            // to the database, such as a default or identity value.
                            if (attrib.ColumnName.ToUpper() != "ID")
                            {
                                ColumnNames += string.Format("[{0}],", attrib.ColumnName);
                                ColumnParameter += string.Format("@{0},", attrib.ColumnName);

                                SqlParameter TempSqlParameter = new SqlParameter();

                                // The SQL type comes from the field's text form, see
                                // ConvertTypeToDbType; the value itself is passed as it is.
                                TempSqlParameter.SqlDbType = ConvertTypeToDbType(Member.ToString());
                                TempSqlParameter.Value = ObjectValue;
                                TempSqlParameter.ParameterName = string.Format("@{0}", attrib.ColumnName);
                                TempListSqlParameter.Add(TempSqlParameter);
                            }
                        }
                    }
                }
            }
            // Drops the trailing comma. Example: fields Name="Ann" and Age=30 with column names
            // Name and Age give Insert Into [People] ( [Name],[Age] ) Values ( @Name,@Age ) with
            // two parameters.
            if (ColumnNames != "")
                ColumnNames = ColumnNames.Remove(ColumnNames.Length - 1);
            if (ColumnParameter != "")
                ColumnParameter = ColumnParameter.Remove(ColumnParameter.Length - 1);

            // When no field qualifies, both lists are empty, the text becomes Insert Into [People]
            // (  ) Values (  ), and SqlParameters is an empty array rather than null.
            Sql = string.Format("Insert Into {0} ( {1} ) Values ( {2} )", m_TableName, ColumnNames, ColumnParameter);

            SqlParameters = TempListSqlParameter.ToArray();
            // Clearing the list after ToArray leaves the returned array intact, since ToArray
            // copies the elements into a new array.
            TempListSqlParameter.Clear();
        }
        #endregion

        #region MarkSelectSql
        /// <summary>
        /// MarkSelect Sql
        /// </summary>
        /// <param name="Record"></param>
        /// <param name="Sql"></param>
        /// <param name="SqlParameters"></param>
        private void MarkSelectSql(T Record, out string Sql, out SqlParameter[] SqlParameters)
        {
            List<SqlParameter> TempListSqlParameter = new List<SqlParameter>();
            string QueryCondition = string.Empty;
            // SqlParameters stays null when no condition is built, and SelectRecords checks for
            // null before adding parameters.
            SqlParameters = null;

            // 透過反射將傳入的物件做分析
            Type ObjectType = Record.GetType();
            FieldInfo[] ObjectFields = ObjectType.GetFields();

            // 透過迴圈取出物件中有 ColumnAttrib 的欄位屬性
            foreach (FieldInfo Member in ObjectFields)
            {
                object[] attribs = Member.GetCustomAttributes(true);

                foreach (Attribute FieldAttribute in attribs)
                {
                    ColumnAttrib attrib = FieldAttribute as ColumnAttrib;

                    // 取出欄位屬性名稱作為 SQL 欄位名稱
                    if (attrib != null && !attrib.IsViewColumn)
                    {
                        // Each non-null value becomes a filter, so a record with only Name set
                        // selects the rows whose Name equals it, while a value-type field such as
                        // an int always adds a condition on its current value.
                        object ObjectValue = Member.GetValue(Record);

                        if (ObjectValue != null)
                        {
                            if (attrib.ColumnName.ToUpper() != "ID")
                            {
                                switch (Member.FieldType.ToString())
                                {
                                    case "System.Nullable`1[System.Int32]":
                                    case "System.Int32":
                                    case "System.Int64":
                                    case "System.Int16":
                                        QueryCondition += string.Format("([{0}]=@{0}) and ", attrib.ColumnName);
                                        break;
                                    default:
                                        QueryCondition += string.Format("([{0}]=@{0}) and ", attrib.ColumnName);
                                        break;
                                }

                                SqlParameter TempSqlParameter = new SqlParameter();

                                TempSqlParameter.SqlDbType = ConvertTypeToDbType(Member.ToString());
                                TempSqlParameter.Value = ObjectValue;
                                TempSqlParameter.ParameterName = string.Format("@{0}", attrib.ColumnName);
                                TempListSqlParameter.Add(TempSqlParameter);
                            }
                        }
                    }
                }
            }

            // With no conditions, the statement reads every row of the table or view and
            // SqlParameters stays null.
            if (QueryCondition != string.Empty)
            {
                // Removes the final " and " (five characters). Example: Name and Age give Select
                // *From  [People] Where ([Name]=@Name) and ([Age]=@Age).
                QueryCondition = QueryCondition.Remove(QueryCondition.Length - 5);
                Sql = string.Format("Select *From  {0} Where {1}", (m_TableViewName == string.Empty) ? m_TableName : m_TableViewName, QueryCondition);
                SqlParameters = TempListSqlParameter.ToArray();
            }
            else
                Sql = string.Format("Select *From  {0}", (m_TableViewName == string.Empty) ? m_TableName : m_TableViewName);
        }
        #endregion

        #region GetTableName
        /// <summary>
        /// 取得使用的 TableName
        /// </summary>
        /// <returns></returns>
        protected string GetTableName()
        {
            // Returns the bracketed view name when one was set and the bracketed table name
            // otherwise, the same choice the reading methods make inline.
            return (m_TableViewName == string.Empty) ? m_TableName : m_TableViewName;
        }
        #endregion

        #region MarkUpdateSql
        /// <summary>
        /// MarkUpdate Sql
        /// </summary>
        /// <param name="Record"></param>
        /// <param name="Condition"></param>
        /// <param name="Sql"></param>
        /// <param name="SqlParameters"></param>
        protected void MarkUpdateSql(T Record, string Condition, out string Sql, out SqlParameter[] SqlParameters)
        {
            List<SqlParameter> TempListSqlParameter = new List<SqlParameter>();
            string Data2Set = string.Empty;
            SqlParameters = null;

            // 透過反射將傳入的物件做分析
            Type ObjectType = Record.GetType();
            FieldInfo[] ObjectFields = ObjectType.GetFields();

            // 透過迴圈取出物件中有 ColumnAttrib 的欄位屬性
            foreach (FieldInfo Member in ObjectFields)
            {
                object[] attribs = Member.GetCustomAttributes(true);

                foreach (Attribute FieldAttribute in attribs)
                {
                    ColumnAttrib attrib = FieldAttribute as ColumnAttrib;

                    // 取出欄位屬性名稱作為 SQL 欄位名稱
                    if (attrib != null && !attrib.IsViewColumn)
                    {
                        object ObjectValue = Member.GetValue(Record);

                        if (ObjectValue != null)
                        {
                            if (attrib.ColumnName.ToUpper() != "ID")
                            {
                                // Each set column becomes [Col]=@Col, for example
                                // [Name]=@Name,[Age]=@Age once the trailing comma is dropped; the
                                // ID column is never written.
                                Data2Set += string.Format("[{0}]=@{0},", attrib.ColumnName);
                                SqlParameter TempSqlParameter = new SqlParameter();

                                TempSqlParameter.SqlDbType = ConvertTypeToDbType(Member.ToString());
                                TempSqlParameter.Value = ObjectValue;
                                TempSqlParameter.ParameterName = string.Format("@{0}", attrib.ColumnName);
                                TempListSqlParameter.Add(TempSqlParameter);
                            }
                        }
                    }
                }
            }
            // When no field has a value, Sql is empty and SqlParameters is null, which the update
            // methods treat as failure.
            if (Data2Set != string.Empty)
            {
                Data2Set = Data2Set.Remove(Data2Set.Length - 1);
                // Condition is pasted into the Where clause as text, without parameters, so it
                // must already be valid SQL such as ID=5; updates go to m_TableName, never to the
                // view.
                Sql = string.Format("Update {0} Set {1} Where {2}", m_TableName, Data2Set, Condition);
                SqlParameters = TempListSqlParameter.ToArray();
            }
            else
                Sql = string.Empty;
        }

        #endregion

        #region ConvertTypeToDbType
        /// <summary>
        /// ConvertTypeToDbType
        /// </summary>
        /// <param name="ObjectType"></param>
        /// <returns></returns>
        private SqlDbType ConvertTypeToDbType(string ObjectType)
        {
            // 新的可能會附帶資訊
            ObjectType = ObjectType.Substring(0, ObjectType.LastIndexOf(' '));

            // The argument is a field's ToString text, ending in a space and the field name, and
            // only the part before the last space is matched here; for example, "System.Double
            // Rate" becomes System.Double and maps to Float. Text with no space makes LastIndexOf
            // return -1, and Substring then throws.
            switch (ObjectType)
            {
                case "System.Boolean":
                case "System.Nullable`1[System.Boolean]":
                    return SqlDbType.Bit;
                case "System.String":
                    return SqlDbType.VarChar;
                case "System.Double":
                case "System.Single":
                    return SqlDbType.Float;
                case "System.DateTime":
                    return SqlDbType.DateTime;
                case "System.Nullable`1[System.Int32]":
                case "System.Int32":
                // Int64 and Int16 share Int with Int32, so values outside the Int range are not
                // given a wider SQL type here.
                case "System.Int64":
                case "System.Int16":
                    return SqlDbType.Int;
                case "System.Char":
                    return SqlDbType.Char;
                case "System.Nullable`1[System.Decimal]":
                    return SqlDbType.Decimal;
                // Any text not listed above ends here as VarChar, including non-nullable Decimal
                // and nullable DateTime or Double.
                default:
                    return SqlDbType.VarChar;
            }
        }
        #endregion

        #region SelectRecords
        /// <summary>
        /// SelectRecords
        /// </summary>
        /// <param name="Record"></param>
        /// <returns></returns>
        public virtual DataTable SelectRecords(T Record)
        {
            // The DataTable is named after the bracketed table name, even when its rows come from
            // the view.
            DataTable SelectTable = new DataTable(m_TableName);
            string SelectSql;
            SqlParameter[] SelectSqlParameter = null;

            MarkSelectSql(Record, out SelectSql, out SelectSqlParameter);

            if (SelectSql != string.Empty)
            {
                m_DbCommand.CommandText = SelectSql;
                m_DbCommand.Parameters.Clear();
                if (SelectSqlParameter != null)
                    m_DbCommand.Parameters.AddRange(SelectSqlParameter);
                // If the connection cannot be opened, the empty table with no columns is returned.
                if (OpenConnection())
                {
                    // FillSchema with Mapped adds the columns and key information before Fill, so
                    // the returned table has its columns even when no row matches.
                    m_DbDataAdapter.FillSchema(SelectTable, SchemaType.Mapped);
                    m_DbDataAdapter.Fill(SelectTable);
                    if (m_DbCommand.Transaction == null)
                        m_DbConnection.Close();
                }
            }
            return SelectTable;
        }
        #endregion

        #region exec_value
        /// <summary>
        /// 執行sql查詢語句
        /// </summary>
        /// <param name="strsql"></param>
        /// <returns>查詢結果第一列第一欄的值(失敗為-1)</returns>
        public virtual int exec_value(string strsql)
        {
            try
            {
                int intReturnValue = 0;
                m_DbCommand.CommandText = strsql;
                m_DbCommand.Parameters.Clear();
                if (OpenConnection())
                {
                    // ExecuteScalar reads the first column of the first row; a null result
                    // converts to 0, while a value Convert.ToInt32 cannot handle, such as DBNull
                    // or non-numeric text, throws and ends in the catch as -1. A real result of -1
                    // therefore looks the same as a failure.
                    intReturnValue = Convert.ToInt32(m_DbCommand.ExecuteScalar());
                }
                else
                {
                    intReturnValue = -1;
                }
                if (m_DbCommand.Transaction == null)
                    m_DbConnection.Close();
                return intReturnValue;
            }
            catch
            {
                // The catch still closes the connection outside a transaction, so a failed
                // statement does not leave it open.
                if (m_DbCommand.Transaction == null)
                    m_DbConnection.Close();
                return -1;
            }
        }

        #endregion

        #region exec
        /// <summary>
        /// 執行sql查詢語句
        /// </summary>
        /// <param name="strsql"></param>
        /// <returns>有影響行數為1，否則為0，失敗為-1</returns>
        public virtual int exec(string strsql)
        {
            try
            {
                int intReturnValue = 0;
                m_DbCommand.CommandText = strsql;
                m_DbCommand.Parameters.Clear();
                if (OpenConnection())
                {
                    // Any positive row count, for example 3 updated rows, becomes 1, and 0 rows
                    // gives 0; statements that report -1, such as a plain Select, also give 0.
                    if (m_DbCommand.ExecuteNonQuery() > 0)
                    {
                        intReturnValue = 1;
                    }
                    else
                        intReturnValue = 0;
                }
                else
                {
                    intReturnValue = -1;
                }
                if (m_DbCommand.Transaction == null)
                    m_DbConnection.Close();
                return intReturnValue;
            }
            catch
            {
                if (m_DbCommand.Transaction == null)
                    m_DbConnection.Close();
                return -1;
            }
        }


        #endregion

        #region execToTable
        /// <summary>
        /// 執行sql查詢語句
        /// </summary>
        /// <param name="sql"></param>
        /// <returns>查詢結果的DataTable(失敗為null)</returns>
        public virtual DataTable execToTable(string sql)
        {
            try
            {
                DataTable dtTemp = new DataTable();

                m_DbCommand.CommandText = sql;
                m_DbCommand.Parameters.Clear();
                if (OpenConnection())
                {
                    // SchemaType.Source ignores the adapter's table and column mappings, while the
                    // other readers use Mapped; with no mappings set on m_DbDataAdapter, both give
                    // the same columns.
                    m_DbDataAdapter.FillSchema(dtTemp, SchemaType.Source);
                    m_DbDataAdapter.Fill(dtTemp);
                    if (m_DbCommand.Transaction == null)
                        m_DbConnection.Close();
                }

                // A failed open returns an empty table and an exception returns null, so callers
                // have to handle both.
                return dtTemp;
            }
            catch
            {
                if (m_DbCommand.Transaction == null)
                    m_DbConnection.Close();
                return null;
            }
        }
        #endregion

        #region InsertRecord(1)
        /// <summary>
        ///单笔不含identity的新增
        /// </summary>
        /// <param name="Record"></param>
        public bool InsertRecord(T Record)
        {
            bool bResult = false;
            string InsertSql;
            SqlParameter[] InsertSqlParameter = null;

            MarkInsertSql(Record, out InsertSql, out InsertSqlParameter);
            if (InsertSql != string.Empty && InsertSqlParameter != null)
            {
                m_DbCommand.CommandText = InsertSql;
                m_DbCommand.Parameters.Clear();
                m_DbCommand.Parameters.AddRange(InsertSqlParameter);
                if (OpenConnection())
                {
                    // Success means at least one row was affected; a failed open also gives false,
                    // with no error raised.
                    if (m_DbCommand.ExecuteNonQuery() > 0)
                        bResult = true;
                    else
                        bResult = false;
                }
                else
                    bResult = false;
            }
            else
                bResult = false;

            if (m_DbCommand.Transaction == null)
                m_DbConnection.Close();

            return bResult;
        }
        #endregion

        #region InsertRecord(2)
        /// <summary>
        /// 单笔含identity的新增
        /// </summary>
        /// <param name="Record"></param>
        /// <param name="ReturnID"></param>
        /// <returns>bool</returns>
        public bool InsertRecord(T Record, ref int ReturnID)
        {
            bool bResult = false;
            string InsertSql;
            SqlParameter[] InsertSqlParameter = null;

            MarkInsertSql(Record, out InsertSql, out InsertSqlParameter);
            if (InsertSql != string.Empty && InsertSqlParameter != null)
            {
                // SCOPE_IDENTITY returns the identity value created by this Insert in the same
                // batch, so ExecuteScalar brings back the new key without a second round trip.
                m_DbCommand.CommandText = InsertSql + ";SELECT SCOPE_IDENTITY() as NewID";
                m_DbCommand.Parameters.Clear();
                m_DbCommand.Parameters.AddRange(InsertSqlParameter);
                if (OpenConnection())
                {
                    ReturnID = Convert.ToInt32(m_DbCommand.ExecuteScalar());
                    // An ID of 0 counts as failure; ReturnID keeps the caller's value when the
                    // statement never runs, because it is assigned only after ExecuteScalar.
                    if (ReturnID != 0)
                        bResult = true;
                    else
                        bResult = false;
                }
                else
                    bResult = false;
            }
            else
                bResult = false;

            if (m_DbCommand.Transaction == null)
                m_DbConnection.Close();

            return bResult;
        }

        #endregion

        #region InsertRecord(3)
        /// <summary>
        /// 单笔含identity的新增(指定TableName)
        /// </summary>
        /// <param name="Record"></param>
        /// <param name="tabName"></param>
        /// <param name="ReturnID"></param>
        /// <returns>bool</returns>
        public bool InsertRecord(T Record, string tabName, ref int ReturnID)
        {
            string OwnTableName = m_TableName;
            // tabName is used exactly as given, without the brackets that the TableName setter
            // adds, so pass [Orders] when a bracketed name is wanted.
            m_TableName = tabName;
            bool bResult = false;
            string InsertSql;
            SqlParameter[] InsertSqlParameter = null;

            MarkInsertSql(Record, out InsertSql, out InsertSqlParameter);
            // The own table name is restored right after the SQL is built, so later calls use the
            // constructor's table again.
            m_TableName = OwnTableName;
            if (InsertSql != string.Empty && InsertSqlParameter != null)
            {
                m_DbCommand.CommandText = InsertSql + ";SELECT SCOPE_IDENTITY() as NewID";
                m_DbCommand.Parameters.Clear();
                m_DbCommand.Parameters.AddRange(InsertSqlParameter);
                if (OpenConnection())
                {
                    ReturnID = Convert.ToInt32(m_DbCommand.ExecuteScalar());
                    if (ReturnID != 0)
                        bResult = true;
                    else
                        bResult = false;
                }
                else
                    bResult = false;
            }
            else
                bResult = false;

            if (m_DbCommand.Transaction == null)
                m_DbConnection.Close();

            return bResult;
        }
        #endregion


        #region UpdateRecord(1)
        /// <summary>
        /// 自外部指定資料表名稱來進行基礎資料更新
        /// </summary>
        /// <param name="Record">傳入要執行Sql Command更新的欄位資訊予 Record 物件</param>
        /// <param name="TableName">自外部指定查資料表名稱</param>
        /// <param name="ID">傳入 ID 欄位的查詢條件</param>
        /// <returns></returns>
        public bool UpdateRecord(T Record, string TableName, int ID)
        {
            string OwnTableName = m_TableName;
            // Same temporary swap as InsertRecord with a table name: TableName goes in unbracketed
            // and is restored once MarkUpdateSql returns.
            m_TableName = TableName;
            bool bResult = false;
            string UpdateSql;
            SqlParameter[] UpdateSqlParameter = null;

            // The Where text is built from the int, for example ID 42 gives ID=42, so it holds
            // only digits and an optional minus sign.
            MarkUpdateSql(Record, string.Format("ID={0}", ID), out UpdateSql, out UpdateSqlParameter);
            m_TableName = OwnTableName;
            if (UpdateSql != string.Empty && UpdateSqlParameter != null)
            {
                m_DbCommand.CommandText = UpdateSql;
                m_DbCommand.Parameters.Clear();
                m_DbCommand.Parameters.AddRange(UpdateSqlParameter);
                // The && skips ExecuteNonQuery when the open fails; zero affected rows, as when no
                // row has that ID, also gives false.
                if (OpenConnection() && m_DbCommand.ExecuteNonQuery() > 0)
                    bResult = true;
                else
                    bResult = false;
            }
            else
                bResult = false;

            if (m_DbCommand.Transaction == null)
                m_DbConnection.Close();

            return bResult;
        }
        #endregion

        #region UpdateRecord(2)
        /// <summary>
        /// 指定 ID 欄位的查詢條件來進行基礎資料更新
        /// </summary>
        /// <param name="Record">傳入要執行Sql Command更新的欄位資訊予 Record 物件</param>
        /// <param name="ID">傳入 ID 欄位的查詢條件</param>
        public bool UpdateRecord(T Record, int ID)
        {
            bool bResult = false;
            string UpdateSql;
            SqlParameter[] UpdateSqlParameter = null;

            // Same steps as the overload with a table name, but on m_TableName, with no swap.
            MarkUpdateSql(Record, string.Format("ID={0}", ID), out UpdateSql, out UpdateSqlParameter);
            if (UpdateSql != string.Empty && UpdateSqlParameter != null)
            {
                m_DbCommand.CommandText = UpdateSql;
                m_DbCommand.Parameters.Clear();
                m_DbCommand.Parameters.AddRange(UpdateSqlParameter);
                if (OpenConnection() && m_DbCommand.ExecuteNonQuery() > 0)
                    bResult = true;
                else
                    bResult = false;
            }
            else
                bResult = false;

            if (m_DbCommand.Transaction == null)
                m_DbConnection.Close();

            return bResult;
        }

        #endregion

        #region Base_UpdateRecord
        /// <summary>
        ///指定SQL條件來進行基礎資料更新
        /// </summary>
        /// <param name="Record">傳入要執行Sql Command更新的欄位資訊予 Record 物件</param>
        /// <param name="Condition">傳入更新的 Where 條件</param>
        protected bool Base_UpdateRecord(T Record, string Condition)
        {
            bool bResult = false;
            string UpdateSql;
            SqlParameter[] UpdateSqlParameter = null;

            // Condition goes into the Where clause word for word, for example Code='A1', and no
            // parameter is added for it; only the set columns are parameterized.
            MarkUpdateSql(Record, Condition, out UpdateSql, out UpdateSqlParameter);
            if (UpdateSql != string.Empty && UpdateSqlParameter != null)
            {
                m_DbCommand.CommandText = UpdateSql;
                m_DbCommand.Parameters.Clear();
                m_DbCommand.Parameters.AddRange(UpdateSqlParameter);
                if (OpenConnection() && m_DbCommand.ExecuteNonQuery() > 0)
                    bResult = true;
                else
                    bResult = false;
            }
            else
                bResult = false;

            if (m_DbCommand.Transaction == null)
                m_DbConnection.Close();

            return bResult;
        }
        #endregion

        #region SelectAllRecords
        /// <summary>
        /// 選擇在TableName或TableViewName中的所有資料
        /// </summary>
        /// <returns></returns>
        public virtual DataTable SelectAllRecords()
        {
            // Uses the view when one was set; the returned table is named after the bracketed
            // table name either way.
            DataTable dtSelect = new DataTable(m_TableName);
            // Setting Basic Query Sql Statement
            m_DbCommand.CommandText = string.Format("Select *From {0}", (m_TableViewName == string.Empty) ? m_TableName : m_TableViewName);
            m_DbCommand.Parameters.Clear();
            // A failed open returns the empty table with no columns.
            if (OpenConnection())
            {
                m_DbDataAdapter.FillSchema(dtSelect, SchemaType.Mapped);
                m_DbDataAdapter.Fill(dtSelect);
                if (m_DbCommand.Transaction == null)
                    m_DbConnection.Close();
            }

            return dtSelect;
        }
        #endregion

        #region DeleteRecord
        /// <summary>
        /// 根據ID刪除資料
        /// </summary>
        /// <param name="ID"></param>
        /// <returns></returns>
        public virtual bool DeleteRecord(int ID)
        {
            bool bResult = false;

            // Setting Basic Query Sql Statement
            m_DbCommand.CommandText = string.Format("Delete From {0} Where ID=@ID", m_TableName);
            // ID goes in as an Int parameter; the table is always m_TableName, never the view.
            m_DbCommand.Parameters.Clear();
            m_DbCommand.Parameters.Add("@ID", SqlDbType.Int);
            m_DbCommand.Parameters["@ID"].Value = ID;
            if (OpenConnection())
            {
                // True only when a row was removed, so an ID that matches nothing gives false.
                if (m_DbCommand.ExecuteNonQuery() > 0)
                    bResult = true;
                else
                    bResult = false;
            }
            else
            {
                bResult = false;
            }
            if (m_DbCommand.Transaction == null)
                m_DbConnection.Close();

            return bResult;
        }


        /// <summary>
        /// 指定Table Name的刪除資料實作
        /// </summary>
        /// <param name="ID"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public bool DeleteRecord(int ID, string tableName)
        {

            bool bResult = false;

            // Setting Basic Query Sql Statement
            m_DbCommand.CommandText = string.Format("Delete From {0} Where ID=@ID", tableName);
            // tableName is placed in the text as given, with no brackets added, unlike the
            // constructor and the TableName setter.
            m_DbCommand.Parameters.Clear();
            m_DbCommand.Parameters.Add("@ID", SqlDbType.Int);
            m_DbCommand.Parameters["@ID"].Value = ID;
            if (OpenConnection())
            {
                if (m_DbCommand.ExecuteNonQuery() > 0)
                    bResult = true;
                else
                    bResult = false;
            }
            else
            {
                bResult = false;
            }
            if (m_DbCommand.Transaction == null)
                m_DbConnection.Close();

            return bResult;
        }
        #endregion

        #region SelectRecordByID
        /// <summary>
        /// 根據ID選擇取得DataTable
        /// </summary>
        /// <param name="ID"></param>
        /// <returns></returns>
        public virtual DataTable SelectRecordByID(int ID)
        {
            DataTable dtTemp = new DataTable();

            // Reads from the view when one was set, matching on its ID column through an Int
            // parameter.
            m_DbCommand.CommandText = string.Format("Select *From {0} Where ID=@ID", (m_TableViewName == string.Empty) ? m_TableName : m_TableViewName);
            m_DbCommand.Parameters.Clear();
            m_DbCommand.Parameters.Add("@ID", SqlDbType.Int);
            m_DbCommand.Parameters["@ID"].Value = ID;
            OpenConnection();
            // The Mapped schema comes first and the rows second, so the result has its columns
            // even when no row has that ID.
            m_DbDataAdapter.FillSchema(dtTemp, SchemaType.Mapped);
            m_DbDataAdapter.Fill(dtTemp);
            if (m_DbCommand.Transaction == null)
                m_DbConnection.Close();

            return dtTemp;
        }
        #endregion
        #region Dispose
        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            // Each field is set to null after disposal, so a second call skips it; any data method
            // called afterwards meets a null field.
            if (m_DbConnection != null)
            {
                // Closing first also ends a connection still held open by a pending transaction,
                // whose work is then not committed.
                m_DbConnection.Close();
                m_DbConnection.Dispose();
                m_DbConnection = null;
            }
            if (m_DbCommand != null)
            {
                m_DbCommand.Dispose();
                m_DbCommand = null;
            }
            if (m_DbDataAdapter != null)
            {
                m_DbDataAdapter.Dispose();
                m_DbDataAdapter = null;
            }
            GC.SuppressFinalize(this);

        }
        #endregion

        #region IDisposable Members

        /// <summary>
        /// The explicit interface method repeats the public Dispose step for step, so a using block
        /// and a direct call release the same objects.
        /// </summary>
        void IDisposable.Dispose()
        {
            if (m_DbConnection != null)
            {
                m_DbConnection.Close();
                m_DbConnection.Dispose();
                m_DbConnection = null;
            }
            if (m_DbCommand != null)
            {
                m_DbCommand.Dispose();
                m_DbCommand = null;
            }
            if (m_DbDataAdapter != null)
            {
                m_DbDataAdapter.Dispose();
                m_DbDataAdapter = null;
            }

            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
