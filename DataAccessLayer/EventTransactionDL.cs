/*
 * Wraps four alert-queue stored procedures: two read pending email or SMS rows as DataSets, and
 * two update a transaction or an alert tray record. Each method creates its own SqlHelper, so
 * every call builds a fresh connection from the shared static connection string and closes it
 * before returning.
 */
using System.Data;
using System.Collections.Generic;

namespace DataAccessLayer
{
    public class EventTransactionDL
    {
        public DataSet GetPendingEmails()
        {
            SqlHelper objSql = new SqlHelper();
            string spName = "sp_web_GetPendingEmails";
            return objSql.GetMultipleResultSets(spName, null);
        }

        public DataSet GetPendingSMS()
        {
            SqlHelper objSql = new SqlHelper();
            string spName = "sp_web_GetPendingSMS";
            return objSql.GetMultipleResultSets(spName, null);
        }

        /// <summary>
        /// This goes through GetMultipleResultSets, so any rows the procedure returns are read and
        /// then dropped, and the caller gets no outcome.
        /// </summary>
        public void UpdateTransaction(int transID, int status, string remark)
        {
            SqlHelper objSql = new SqlHelper();
            string spName = "SP_Web_ProcessTransaction";
            Dictionary<string, object> paramList = new Dictionary<string, object>();
            paramList.Add("@Transaction_Id", transID);
            paramList.Add("@Status", status);
            paramList.Add("@Remark", remark);
            objSql.GetMultipleResultSets(spName, paramList);
        }
        /// <summary>
        /// This returns ExecuteNonQuery's affected-row count. Because outParams is null, paramList
        /// comes back unchanged.
        /// </summary>
        public int UpdateAlertTray(int TrayId, int TrayStatus,int Mode,string remark)
        {
            SqlHelper objSql = new SqlHelper();
            string spName = "SP_web_UpdateAlertTray";
            Dictionary<string, object> paramList = new Dictionary<string, object>();
            paramList.Add("@TrayId", TrayId);
            paramList.Add("@TrayStatus", TrayStatus);
            paramList.Add("@Mode", Mode);
            paramList.Add("@remark", remark);
           return objSql.ExecuteStoredProcedure(spName, ref paramList, null);
        }
    }
}
