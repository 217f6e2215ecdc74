/*
 * A write-only static property whose setter copies the configured HighriseAlerts connection string
 * into SqlHelper's shared static field.
 */
using System.Configuration;


namespace DataAccessLayer
{
    public class DBConnectionDL
    {
        public static string SetConnectionString
        {
            set
            {
                SqlHelper.strConnectionString = ConfigurationManager.ConnectionStrings["HighriseAlerts"].ToString();
            }
        }
    }
}
