using System;
using System.Diagnostics;
using System.IO;

using SQLSMOConnect;
using Xunit;

namespace Tests
{
    public class SQLConnectTest
    {
        [Fact]
        public void GetServerLogsInWithTheUserAndDatabaseGiven()
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet", string.Format("\"{0}\" 0", Path.Combine(AppContext.BaseDirectory, "SqlServerStandIn.dll")));
            start.RedirectStandardOutput = true;
            using (Process standIn = Process.Start(start))
            {
                try
                {
                    string listening = standIn.StandardOutput.ReadLine();
                    string instance = string.Format("localhost,{0}", listening.Substring(listening.LastIndexOf(':') + 1));
                    SQLConnect connect = new SQLConnect();

                    Assert.Equal(instance, connect.GetServer(instance, "sa", "secret", "master").Name);
                    // Each login prints one line, so the lines are read in login order.
                    Assert.Equal("LOGIN7 user=sa database=master", standIn.StandardOutput.ReadLine());

                    connect.GetServer(instance, "sa", "secret", null);
                    Assert.Equal("LOGIN7 user=sa database=", standIn.StandardOutput.ReadLine());
                }
                finally
                {
                    standIn.Kill();
                }
            }
        }
    }
}
