/*
 * Command-line front end that picks a mode from the first argument and the argument count: run an
 * Exchange cmdlet over remote PowerShell, run a T-SQL query, print a server's name, or print the
 * SQL instances. The Exchange path connects, adds the cmdlet and then its parameters, invokes it,
 * prints each result and disposes the session. Any other input prints the usage and returns 1.
 */
using System;
using System.Management.Automation;

using ExRemotePS;
using SQLSMOConnect;

namespace Example
{
    public class Program
    {
        public static int Main(string[] args)
        {
            // With no arguments the command is empty, matches no mode and falls through to the
            // usage text.
            string command = args.Length > 0 ? args[0] : "";
            if (command == "exchange" && args.Length >= 5)
            {
                RemoteExPS remote = new RemoteExPS();
                if (!remote.ConnectExchRemotePowerShell(args[1], args[2], args[3]))
                {
                    Console.WriteLine(string.Format("Could not connect to {0}.", args[1]));
                    return 1;
                }
                remote.AddCommand(args[4]);
                for (int i = 5; i < args.Length; i++)
                {
                    // Only an '=' after the first character splits a name from a value, so
                    // Identity=Sales gives Identity and Sales; text with no '=', or starting with
                    // one, goes whole to the one-argument overload.
                    int equals = args[i].IndexOf('=');
                    if (equals > 0)
                    {
                        remote.AddParameter(args[i].Substring(0, equals), args[i].Substring(equals + 1));
                    }
                    else
                    {
                        remote.AddParameter(args[i]);
                    }
                }
                foreach (PSObject result in remote.Invoke())
                {
                    Console.WriteLine(result);
                }
                remote.Dispose();
                return 0;
            }
            if (command == "tsql" && args.Length == 6)
            {
                new SQLConnect().RunTSQLCommand(args[1], args[2], args[3], args[4], args[5]);
                Console.WriteLine(string.Format("The query ran on {0}.", args[1]));
                return 0;
            }
            if (command == "server" && (args.Length == 4 || args.Length == 5))
            {
                // The database is optional and stays null when left out.
                string database = args.Length == 5 ? args[4] : null;
                Microsoft.SqlServer.Management.Smo.Server server = new SQLConnect().GetServer(args[1], args[2], args[3], database);
                Console.WriteLine(server.Name);
                return 0;
            }
            if (command == "instances" && args.Length == 1)
            {
                Console.WriteLine(new SQLConnect().GetInstances());
                return 0;
            }
            Console.WriteLine("Usage:");
            Console.WriteLine("  exchange SERVER USER PASSWORD CMDLET [PARAMETER...]   PARAMETER: Name=Value, Name:$true/$false or a switch");
            Console.WriteLine("  tsql INSTANCE SYSTEM USER PASSWORD QUERY");
            Console.WriteLine("  server INSTANCE USER PASSWORD [DATABASE]");
            Console.WriteLine("  instances");
            return 1;
        }
    }
}
