// Starts the stand-ins for tests and the example on this machine: the partners' gateway
// (Gateway.cs) on http://127.0.0.1:PORT/ and SQL Server (SqlServer.cs) on 127.0.0.1:SQLPORT.
// Usage: mono Stubs.exe PORT SQLPORT [DATABASE_FILE]
using System;
using System.Threading;

namespace Stubs
{
    static class Program
    {
        static void Main(string[] args)
        {
            using (var gateway = new Gateway(int.Parse(args[0])))
            using (var sqlServer = new SqlServer(int.Parse(args[1]), args.Length > 2 ? args[2] : null))
            {
                Console.WriteLine("Gateway stand-in: " + gateway.BaseUrl);
                Console.WriteLine("SQL Server stand-in: " + sqlServer.ConnectionString);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
