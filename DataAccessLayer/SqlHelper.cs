/*
 * Runs stored procedures and ad hoc SQL over one SqlConnection per instance, built from a static
 * connection string that every instance shares. The constructor first calls GetConnectionString,
 * which can replace that string from a text file and save it into the executable's config. Each
 * execute method opens the connection only if it is closed, runs one command, and closes it in
 * finally, so an instance can be reused for sequential calls.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using System.Collections.Generic;
using System.IO;

namespace DataAccessLayer
{	
	public class SqlHelper
	{
		
		/// <summary>
		/// Shared by all instances. It stays empty until GetConnectionString finds the text file or
		/// DBConnectionDL's setter runs.
		/// </summary>
		public static string strConnectionString = "";
		
		private SqlConnection mobjSqlConn;
		
		public SqlHelper()
		{
           GetConnectionString();
            if (strConnectionString != null)
            {
                mobjSqlConn = new SqlConnection(strConnectionString);
            }
		}

        /// <summary>
        /// When Connection\connectionString.txt exists, its whole text becomes the HighriseAlerts
        /// entry in the executable's config file, which is then saved and refreshed before the
        /// static field is read back. Without the file, the field keeps its current value.
        /// </summary>
        public void GetConnectionString()
        {
            string connectionDirPath = AppDomain.CurrentDomain.BaseDirectory + @"\Connection";
            if(!Directory.Exists(connectionDirPath))
            {
                Directory.CreateDirectory(connectionDirPath);
            }
            string connectionPath = connectionDirPath + @"\connectionString.txt";
            if (File.Exists(connectionPath))
            {                
                string connectionString = File.ReadAllText(connectionPath);
                Configuration Config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                ConnectionStringsSection conSection = (ConnectionStringsSection)Config.GetSection("connectionStrings");
                if (conSection != null)
                {
                    // The HighriseAlerts entry must already exist in the config. Otherwise this
                    // indexer yields null and the assignment throws.
                    conSection.ConnectionStrings["HighriseAlerts"].ConnectionString = connectionString;
                    Config.Save();
                    ConfigurationManager.RefreshSection("connectionStrings");
                }
                strConnectionString = ConfigurationManager.ConnectionStrings["HighriseAlerts"].ToString();
            }
        }
        
		public DataSet GetMultipleResultSets(string strSqlSPName, Dictionary<string,object> @params)
		{
			SqlCommand myCommand = null;	SqlDataAdapter da = null;	DataSet ds = null;
		
			try
			{
				if(mobjSqlConn.State == System.Data.ConnectionState.Closed)
					mobjSqlConn.Open();

				myCommand = mobjSqlConn.CreateCommand();
				myCommand.CommandType = CommandType.StoredProcedure;
				myCommand.CommandText = strSqlSPName;

                if (@params != null)
                {
                    foreach (string param in @params.Keys)
                    {
                        myCommand.Parameters.AddWithValue(param, @params[param]);
                    }
                }

				ds = new DataSet();
				da = new SqlDataAdapter(myCommand);				
				// Fill adds one table per result set, so a procedure with two SELECTs yields
				// Tables[0] and Tables[1]. Since the connection is already open, Fill leaves it
				// open for finally to close.
				da.Fill(ds);
				return ds;	            	 		
			}
			catch (Exception e)
			{				
				throw e;
			}
			finally				
			{ 
				mobjSqlConn.Close();
			}
		}   
		
		public int ExecuteStoredProcedure(string strSPName, ref Dictionary<string,object> @params, List<string> outParams)
		{
			SqlCommand myCommand = null;
			int intReturnValue = 0;

			try
			{
				if(mobjSqlConn.State == System.Data.ConnectionState.Closed)
        			mobjSqlConn.Open();
				myCommand = mobjSqlConn.CreateCommand();
				myCommand.CommandType = CommandType.StoredProcedure;
				myCommand.CommandText = strSPName;

                if (@params != null)
                {
                    foreach (string param in @params.Keys)
                    {
                        myCommand.Parameters.AddWithValue(param, @params[param]);
                    }

                    // Direction changes only for parameters named in outParams, matched
                    // case-sensitively including the @ prefix. InputOutput sends the dictionary
                    // value and also receives what the procedure writes back.
                    if (outParams != null)
                    {
                        foreach(SqlParameter param in myCommand.Parameters)
                        {
                            if (outParams.Contains(param.ParameterName))
                            {
                                param.Direction = ParameterDirection.InputOutput;
                            }
                        }
                    }
                }

				intReturnValue = myCommand.ExecuteNonQuery();

                if (outParams != null)
                {
                    foreach (string param in outParams)
                    {
                        // Copies output values back into the caller's dictionary. For example,
                        // {"@Id":0} with outParams ["@Id"] ends holding the procedure's @Id. Every
                        // outParams name must be a command parameter, or this lookup throws.
                        @params[param] = myCommand.Parameters[param].Value;
                    }
                }
								
				return intReturnValue;

			}
			catch (Exception e)
			{
				throw e;
			}
			finally				
			{ 
				mobjSqlConn.Close();				
			}

		}

        public DataTable GetQueryResults(string strSqlQuery)
        {
            SqlCommand myCommand = null; DataTable objTable = null;

            try
            {
                if (mobjSqlConn.State == System.Data.ConnectionState.Closed)
                    mobjSqlConn.Open();

                myCommand = mobjSqlConn.CreateCommand();
                myCommand.CommandType = CommandType.Text;
                myCommand.CommandText = strSqlQuery;               
                objTable = new DataTable();
                
                // strSqlQuery runs exactly as given, with no parameters, and Load fills the new
                // table from the first result set.
                objTable.Load(myCommand.ExecuteReader(), LoadOption.OverwriteChanges);                
                return objTable;
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                mobjSqlConn.Close();
            }
        }
	}
}
