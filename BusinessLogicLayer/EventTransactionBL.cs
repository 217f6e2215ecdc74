/*
 * Forwards requests for pending email and SMS rows, and status updates for transactions and alert
 * trays, straight to one data-layer object, returning its DataSets unchanged without validation.
 */
namespace BusinessLogicLayer
{
    using System.Data;
    using System.Data.SqlClient;
    using DataAccessLayer;

public class EventTransactionBL
	{
		/// <summary>
		/// Each instance creates its own data-layer object, and every method delegates to it.
		/// </summary>
		private DataAccessLayer.EventTransactionDL _etdl = new DataAccessLayer.EventTransactionDL();
		
			
		
		public DataSet GetPendingEmails()
		{
			return _etdl.GetPendingEmails();
			
		}
		
		public DataSet GetPendingSMS()
		{
			return _etdl.GetPendingSMS();
			
		}

        public void UpdateTransaction(int transID, int status, string remark)
        {
            _etdl.UpdateTransaction(transID,status,remark);
        }

        public void UpdateAlertTray(int TrayId, int TrayStatus, int Mode, string remark)
        {
            _etdl.UpdateAlertTray(TrayId, TrayStatus, Mode, remark);
        }
	}
}
