/*
 * Runs T-SQL on a remote machine, builds SQL Server management (SMO) objects, and lists local SQL
 * Server instances. RunTSQLCommand opens a PowerShell remoting session over WinRM and runs
 * Invoke-Sqlcmd there. GetServer builds a SqlClient connection string for Windows or SQL
 * authentication and wraps it in an SMO Server. GetInstances reads instance names through WMI and
 * returns them as one semicolon-terminated string. The methods share no state and can be called in
 * any order.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Microsoft.Data.SqlClient;

using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Smo.Wmi;
using Microsoft.SqlServer.Management.Common;

namespace SQLSMOConnect
{
    public class SQLConnect
    {


        public void RunTSQLCommand(string instanceName, string systemName, string userName, string password, string sqlQuery)
        {
            Uri connectionUri = new Uri(string.Format("http://{0}:5985/wsman", systemName));
            PSCredential credentials;

            // Add user credentials if a user name has been specified
            if (!string.IsNullOrEmpty(userName))
            {
                // PSCredential accepts only a SecureString password, so the plain string is copied
                // into one character by character.
                System.Security.SecureString pwd = new System.Security.SecureString();
                foreach (char nextChar in password.ToCharArray())
                {
                    pwd.AppendChar(nextChar);
                }

                credentials = new PSCredential(userName, pwd);
            }
            else
            {
                // With null credentials the remote session authenticates with the connection's
                // default credentials instead of an explicit login.
                credentials = null;
            }

            WSManConnectionInfo connectionInfo = new WSManConnectionInfo(connectionUri,
                "http://schemas.microsoft.com/powershell/Microsoft.PowerShell", credentials);

            PowerShell powershell = null;

            // Create a Runspace and Powershell instance
            try
            {
                using (Runspace runspace = RunspaceFactory.CreateRunspace(connectionInfo))
                {
                    runspace.Open();

                    powershell = PowerShell.Create();
                    powershell.Runspace = runspace;

                    // Invoke-Sqlcmd runs on the remote host, so it must be available there, and
                    // ServerInstance is resolved from that host's point of view.
                    powershell.AddCommand("Invoke-Sqlcmd");

                    // now add parameters

                    powershell.AddParameter("Query", sqlQuery);
                    powershell.AddParameter("ServerInstance", instanceName);
                    // AbortOnError is added without a value because it is a switch.
                    powershell.AddParameter("QueryTimeout", "65500");
                    powershell.AddParameter("AbortOnError");

                    // Invoke the script
                    foreach (PSObject outputItem in powershell.Invoke())
                    {
                        outputItem.ToString();
                    }

                }
            }
            finally
            {
                if (powershell != null)
                {
                    powershell.Runspace.Dispose();
                    powershell.Dispose();
                }
            }


        }

        public Microsoft.SqlServer.Management.Smo.Server GetServer(string instance, string user, string passwd, string database)
        {

            ServerConnection conn;
			// An empty or null instance falls back to a parameterless ServerConnection, which
			// connects to the local default instance with Windows authentication.
			if( !String.IsNullOrEmpty( instance ))
			{
                string connString;
                connString = "";
                // Without a user name the login uses Windows integrated security. With one, SQL
                // authentication is used, and a null passwd is sent as an empty password.
                if (String.IsNullOrEmpty(user))
                {
                    connString += "Integrated Security=TRUE";
                }
                else
                {
                    connString += "Integrated Security=false";
                }

                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connString);
                builder["Data Source"] = instance;
                if (!String.IsNullOrEmpty(user))
                {
                    builder["User ID"] = user;
                    builder["Password"] = passwd ?? "";
                }
                if (!String.IsNullOrEmpty(database))
                {
                    builder["Initial Catalog"] = database;
                }
                // Sets the application name that the server reports for this session.
                builder["Application Name"] = "Retrospect";

                SqlConnection sqlConnection = new SqlConnection(builder.ConnectionString);
                conn = new ServerConnection(sqlConnection);
            }
			else
			{
				conn = new ServerConnection();
			}
			// Connecting here makes an unreachable server or a rejected login fail before the
			// Server object is built and returned.
			conn.Connect();
            Microsoft.SqlServer.Management.Smo.Server server = new Microsoft.SqlServer.Management.Smo.Server(conn);
			conn.Disconnect();

            return server;
        }

        public string GetInstances()
        {
            ServerConnection conn = new ServerConnection();
            conn.Connect();
            // get the server corresponding to our current machine name and instance
            Microsoft.SqlServer.Management.Smo.Server server = new Microsoft.SqlServer.Management.Smo.Server(conn);
            // The service name of the instance reached through the default connection, for example
            // MSSQLSERVER for a default instance, is used below to tell it apart from the others.
            string serviceName = server.ServiceName;

            // we are done with our connection
            conn.Disconnect();

            // we iterate through all the instances to find instance names
            Microsoft.SqlServer.Management.Smo.Wmi.ManagedComputer mc = new Microsoft.SqlServer.Management.Smo.Wmi.ManagedComputer();
            string result = "";

            // Each instance is written as the machine name, with "\name" added when it differs
            // from serviceName. For example, MSSQLSERVER and SQLEXPRESS on HOST give
            // "HOST;HOST\SQLEXPRESS;".
            foreach (ServerInstance i in mc.ServerInstances)
            {
                result += i.Parent.Name;
                if (i.Name != serviceName)
                {
                    result += "\\";
                    result += i.Name;
                }
                result += ";";

            }
            return result;
        }
    }
}
