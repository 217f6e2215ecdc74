using System;
using System.Data;
using BusinessLogicLayer;
using DataAccessLayer;

namespace Example
{
	/// <summary>
	/// Prints the pending emails and SMS and records each as sent. Given
	/// &lt;trayId&gt; &lt;trayStatus&gt; &lt;mode&gt; &lt;remark&gt;, also updates that alert tray entry.
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
			DBConnectionDL.SetConnectionString = "HighriseAlerts";
			EventTransactionBL bl = new EventTransactionBL();
			Send(bl, "email", bl.GetPendingEmails());
			Send(bl, "SMS", bl.GetPendingSMS());
			if (args.Length == 4)
			{
				bl.UpdateAlertTray(int.Parse(args[0]), int.Parse(args[1]), int.Parse(args[2]), args[3]);
				Console.WriteLine("Alert tray " + args[0] + " updated");
			}
		}

		static void Send(EventTransactionBL bl, string kind, DataSet pending)
		{
			Console.WriteLine(pending.Tables[0].Rows.Count + " pending " + kind);
			foreach (DataRow row in pending.Tables[0].Rows)
			{
				Console.WriteLine("  " + string.Join(" | ", row.ItemArray));
				bl.UpdateTransaction((int)row["Transaction_Id"], 1, kind + " sent");
			}
		}
	}
}
