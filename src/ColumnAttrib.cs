/*
 * Carries, on a public field of a record class, the name of the SQL column that field maps to,
 * fixed by the constructor and read-only after, and a settable IsViewColumn flag. AttributeUsage
 * limits it to fields, so placing it on a property fails to compile.
 */
using System;

namespace CommonLib
{
    /// <summary>
    /// 標示記錄類別的公開欄位所對應的 SQL 欄位
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class ColumnAttrib : Attribute
    {
        #region Private Members
        private string m_ColumnName;
        /// <summary>
        /// False unless set as a named argument, as in [ColumnAttrib("AuthorName", IsViewColumn =
        /// true)].
        /// </summary>
        private bool m_IsViewColumn;
        #endregion

        #region ColumnAttrib
        /// <summary>
        /// ColumnAttrib
        /// </summary>
        /// <param name="ColumnName">資料庫中欄位名稱</param>
        public ColumnAttrib(string ColumnName)
        {
            m_ColumnName = ColumnName;
        }
        #endregion

        #region ColumnName
        /// <summary>
        /// 資料庫中欄位名稱
        /// </summary>
        public string ColumnName
        {
            get
            {
                return m_ColumnName;
            }
        }
        #endregion

        #region IsViewColumn
        /// <summary>
        /// 只在檢視表中的欄位，新增、更新與查詢條件皆略過
        /// </summary>
        public bool IsViewColumn
        {
            set
            {
                m_IsViewColumn = value;
            }
            get
            {
                return m_IsViewColumn;
            }
        }
        #endregion
    }
}
