/*
 * Builds the web host and configuration and sets the log folder. It then either runs one
 * command-line task and returns its exit code, or registers the controllers, migrates the MySQL
 * schemas and serves requests.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using GarlaVia.Database;
using GarlaVia.Reporting;
using GarlaVia.StartupConfigs;

namespace GarlaVia
{
    /// <summary>
    /// Serves the XML API; started with a report type's name (GenerateReport or
    /// TestOxalisConnection) it runs that report once and exits.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            IConfiguration configuration = builder.Configuration;
            // Runs before the switch, so the command-line tasks also log to the configured folder.
            Logger.Initialize(configuration);

            switch (args.FirstOrDefault())
            {
                case "GenerateReport":
                    var generator = new DatabaseReportGenerator(configuration);
                    // Without a previous report timestamp, the window starts at yesterday's
                    // midnight and ends now.
                    generator.GenerateOxalisErrorAnalysis(generator.GetLastReportTimestamp() ?? DateTime.Today.AddDays(-1), DateTime.Now);
                    return 0;
                case "TestOxalisConnection":
                    var result = new OxalisConnectionTester(configuration).SendTestDocument();
                    Logger.Info(result.Status + " " + result.Message);
                    Console.WriteLine(result.Status + " " + result.Message);
                    // The exit code is 0 only when the tester's Status is exactly "OK"; any other
                    // status gives 1.
                    return result.Status == "OK" ? 0 : 1;
            }

            builder.Services.AddControllers().AddXmlSerializerFormatters();
            // One provider serves the whole app; it keeps no state and makes a new context on each
            // call.
            builder.Services.AddSingleton<INSDBContextProvider, NSDBContextProvider>();

            var app = builder.Build();
            app.MapControllers();

            // Runs after Build and before Run; errors are caught and logged inside, so the API
            // still starts when migration fails.
            MigrateMysqlDatabases(configuration);

            app.Run();
            return 0;
        }

        private static void MigrateMysqlDatabases(IConfiguration configuration)
        {
            try
            {
                var credentials = CredentialManager.GetCredentials("MysqlCredentials");
                Logger.Info(Setup.MigrateMysqlDatabases(configuration["DatabaseServer"], credentials.UserName, credentials.Password, configuration["Port"]));
            }
            catch (Exception ex)
            {
                Logger.Error("Could not migrate the Oxalis databases", ex);
            }
        }
    }
}
