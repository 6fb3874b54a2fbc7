/*
 * Builds a SQL Server connection string for Windows integrated authentication with a ten-second
 * connect timeout, choosing the server name and appending encryption and failover options from the
 * constructor flags.
 */
using Microsoft.Data.SqlClient;
using System;
namespace GarlaVia.Handler_Classes
{
    public class MicrosoftDatabaseHandler
    {
        public string Server { get; set; }
        public string Database { get; set; }
        public string ConnectionString { get; set; } = string.Empty;

        public MicrosoftDatabaseHandler(string server, string database, bool useSSL = true, bool MultiSubnetFailover = false, string navServerforMultisubnet = "")
        {
            // Any value other than empty, null included, replaces server.
            if(navServerforMultisubnet != string.Empty)
            {
                Server = navServerforMultisubnet;

            }
            else
            {
                Server = server;
            }
            Database = database;
            // Example: server A, database B and useSSL true give Data Source=A;Initial
            // Catalog=B;Integrated Security=SSPI;Persist Security Info=False;Connect
            // Timeout=10;Encrypt=True.
            ConnectionString = String.Format("Data Source={0};Initial Catalog={1};Integrated Security=SSPI;Persist Security Info=False;Connect Timeout=10", Server, Database);

            if (useSSL)
            {
                ConnectionString += ";Encrypt=True";
            }
            else
            {
                ConnectionString += ";TrustServerCertificate=True";
            }
            if (MultiSubnetFailover)
            {
                ConnectionString += ";MultiSubnetFailover=True";
            }
        }
    }
}
