using System.Configuration;

namespace CommonLib
{
    /// <summary>
    /// 連線字串，取自呼叫程式設定檔中名為 connStr 的 connectionStrings 項目
    /// </summary>
    public static class ConnStr
    {
        #region connStr
        /// <summary>
        /// 資料庫連線字串
        /// </summary>
        public static string connStr
        {
            get
            {
                return ConfigurationManager.ConnectionStrings["connStr"].ConnectionString;
            }
        }
        #endregion
    }
}
