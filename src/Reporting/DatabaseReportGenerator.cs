/*
 * Builds an Excel workbook summarising message traffic and errors for every MySQL schema that
 * qualifies as a deployed message database, saves it to disk and emails it.
 * GenerateOxalisErrorAnalysis drives the flow: it builds a server-level connection string from
 * configured host and port plus stored credentials. GetSchemas then lists qualifying schemas,
 * using SchemaHasRequiredTables as the filter. GenerateReport queries each of them through an EF
 * Core context and fills three sheets, SaveReportToFile writes the bytes, and EmailHelper sends
 * the same stream. Each step logs and swallows its own exceptions, so a failure yields a partial
 * list or stream instead of stopping the chain.
 */
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using MySql.Data.MySqlClient;
using GarlaVia.Models.OxalisContext;
using GarlaVia.Helpers;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System;
using Microsoft.Extensions.Configuration;
namespace GarlaVia.Reporting
{
    public class DatabaseReportGenerator
    {
        /// <summary>
        /// Supplies the server, port, report directory, email recipients and expected deployment id
        /// to every method of the instance.
        /// </summary>
        private readonly IConfiguration _configuration;

        public DatabaseReportGenerator(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// startDate and endDate are inclusive bounds on message creation time; an endDate with no
        /// time part stops at midnight, so messages later that day are left out.
        /// </summary>
        public void GenerateOxalisErrorAnalysis(DateTime startDate, DateTime endDate)
        {
            try
            {
                var credentials = CredentialManager.GetCredentials("MysqlCredentials");
                var server = _configuration["DatabaseServer"];
                var port = _configuration["Port"];
                var user = credentials.UserName;
                var password = credentials.Password;
                var reportDirectory = _configuration["ReportDirectory"] ?? @"C:\temp";
                // No Database key is set here; GenerateReport appends one per schema and relies on
                // the trailing semicolon.
                var connectionString = $"Server={server};Port={port};User={user};Password={password};";
                var databases = GetSchemas(connectionString);
                // On success the stream comes back at position 0; MemoryStream.WriteTo in
                // SaveReportToFile copies the whole buffer without moving Position, so the
                // attachment still reads from the start.
                var reportStream = GenerateReport(databases, connectionString, startDate, endDate);
                SaveReportToFile(reportStream, reportDirectory);
                var emailRecipient = _configuration.GetValue<string>("ReportTypes:GenerateReport:EmailRecipients");
                EmailHelper.SendEmail(_configuration, "Database Report", "Please find the attached database report.", reportStream, "DatabaseReport.xlsx", emailRecipient);

            }
            catch (Exception ex)
            {
                Logger.Error("An error occurred while generating and saving the report.", ex, "GenerateOxalisErrorAnalysis", @"C:\Users\velsarix\Source\Repos\LordaLio\Reporting\DatabaseReportGenerator.cs");
            }
        }

        /// <summary>
        /// Returns the last write time of the newest file matching DatabaseReport*.xlsx, or null
        /// when none exists or the lookup throws, for example when the directory is missing.
        /// SaveReportToFile always writes the same file name, so this is the time of the latest
        /// overwrite.
        /// </summary>
        public DateTime? GetLastReportTimestamp()
        {
            try
            {
                var reportDirectory = _configuration["ReportDirectory"] ?? @"C:\temp";
                var directoryInfo = new DirectoryInfo(reportDirectory);
                var latestFile = directoryInfo.GetFiles("DatabaseReport*.xlsx")
                         .OrderByDescending(f => f.LastWriteTime)
                         .FirstOrDefault();

                return latestFile?.LastWriteTime;
            }
            catch (Exception ex)
            {
                Logger.Error("An error occurred while checking the last report timestamp.", ex, "GetLastReportTimestamp", @"C:\Users\velsarix\Source\Repos\LordaLio\Reporting\DatabaseReportGenerator.cs");
                return null;
            }
        }

        /// <summary>
        /// The reader keeps this connection busy while each candidate schema is checked, so
        /// SchemaHasRequiredTables opens its own connection per schema; credentials and settings
        /// are read again for every candidate.
        /// </summary>
        private List<string> GetSchemas(string connectionString)
        {
            var schemas = new List<string>();
            try
            {
                using (var connection = new MySqlConnection(connectionString))
                {
                    connection.Open();
                    using (var command = new MySqlCommand("SHOW SCHEMAS;", connection))
                    {
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string schemaName = reader.GetString(0);
                                // Skips the four schemas that MySQL creates for itself.
                                if (schemaName != "information_schema" && schemaName != "mysql" && schemaName != "performance_schema" && schemaName != "sys")
                                {
                                    var credentials = CredentialManager.GetCredentials("MysqlCredentials");
                                    var dbServer = _configuration["DatabaseServer"];
                                    var port = _configuration["Port"];
                                    var user = credentials.UserName;
                                    var password = credentials.Password;

                                    if (SchemaHasRequiredTables(dbServer, user, password, schemaName, port, _configuration))
                                    {
                                        schemas.Add(schemaName);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("An error occurred while retrieving schemas.", ex, "GetSchemas", @"C:\Users\velsarix\Source\Repos\LordaLio\Reporting\DatabaseReportGenerator.cs");
            }
            // If an exception interrupts the read, the schemas collected before it are still
            // returned.
            return schemas;
        }


        /// <summary>
        /// Each database's messages in the range are loaded into memory once and all counts are
        /// computed in-process. On an exception the stream is returned as it stands, possibly
        /// empty, without being rewound.
        /// </summary>
        private MemoryStream GenerateReport(List<string> databases, string connectionString, DateTime startDate, DateTime endDate)
        {
            var stream = new MemoryStream();
            try
            {
                using (var workbook = new XLWorkbook())
                {
                    var summarySheet = workbook.Worksheets.Add("Summary");
                    summarySheet.Cell(1, 1).Value = "Report Period";
                    summarySheet.Cell(1, 2).Value = $"{startDate:yyyy-MM-dd} to {endDate:yyyy-MM-dd}";
                    summarySheet.Cell(2, 1).Value = "Database";
                    summarySheet.Cell(2, 2).Value = "OUT Messages";
                    summarySheet.Cell(2, 3).Value = "OUT ERRORS";
                    summarySheet.Cell(2, 4).Value = "OUT SENT";
                    summarySheet.Cell(2, 5).Value = "IN Messages";
                    summarySheet.Cell(2, 6).Value = "IN ERRORS";
                    summarySheet.Cell(2, 7).Value = "IN RECEIVED";

                    // Summary data starts at row 3, under the period row and the header row, with
                    // one row per database.
                    int summaryRow = 3;

                    var stackTraceSheet = workbook.Worksheets.Add("Stack Traces");
                    stackTraceSheet.Cell(1, 1).Value = "Database";
                    stackTraceSheet.Cell(1, 2).Value = "Time";
                    stackTraceSheet.Cell(1, 3).Value = "Stack Trace";
                    stackTraceSheet.Cell(1, 4).Value = "Count";

                    int row = 2;

                    // Keyed by calendar day of CreatedDate and shared across all databases, so the
                    // Message Counts sheet shows combined totals rather than per-schema figures.
                    var messageCountsByDate = new Dictionary<DateTime, (int Out, int In, int OutErrors, int InErrors)>();

                    foreach (var db in databases)
                    {
                        var options = new DbContextOptionsBuilder<OxalisDBContext>()
                             .UseMySql(connectionString + $"Database={db};", ServerVersion.AutoDetect(connectionString))
                            .Options;

                        using (var dbContext = new OxalisDBContext(options))
                        {
                            // Only the date filter runs in SQL; the direction and status counts
                            // below work on the loaded list.
                            var messages = dbContext.Messages
                                .Where(m => m.CreatedDate >= startDate && m.CreatedDate <= endDate)
                                .ToList();

                            int outMessages = messages.Count(m => m.Direction == "OUT");
                            int inMessages = messages.Count(m => m.Direction == "IN");
                            int outErrors = messages.Count(m => m.Status == "ERROR" && m.Direction == "OUT");
                            // Each direction splits into ERROR and every other status, so 10 OUT
                            // messages with 3 errors give OUT ERRORS 3 and OUT SENT 7; messages
                            // whose direction is neither IN nor OUT appear in no column.
                            int outSent = messages.Count(m => m.Status != "ERROR" && m.Direction == "OUT");
                            int inErrors = messages.Count(m => m.Status == "ERROR" && m.Direction == "IN");
                            int inReceived = messages.Count(m => m.Status != "ERROR" && m.Direction == "IN");


                            summarySheet.Cell(summaryRow, 1).Value = db;
                            summarySheet.Cell(summaryRow, 2).Value = outMessages;
                            summarySheet.Cell(summaryRow, 3).Value = outErrors;
                            summarySheet.Cell(summaryRow, 4).Value = outSent;
                            summarySheet.Cell(summaryRow, 5).Value = inMessages;
                            summarySheet.Cell(summaryRow, 6).Value = inErrors;
                            summarySheet.Cell(summaryRow, 7).Value = inReceived;
                            summaryRow++;

                            // Identical stack trace texts collapse into one row with their count;
                            // Time is the CreatedDate of the first message of the group in query
                            // order, and the query has no ordering, so it need not be the
                            // earliest.
                            var stackTraces = messages
                                .Where(m => !string.IsNullOrEmpty(m.Stacktrace))
                                .GroupBy(m => m.Stacktrace)
                                .Select(g => new { Stacktrace = g.Key, Count = g.Count(), Time = g.First().CreatedDate })
                                .ToList();

                            foreach (var trace in stackTraces)
                            {
                                stackTraceSheet.Cell(row, 1).Value = db;
                                stackTraceSheet.Cell(row, 2).Value = trace.Time;
                                stackTraceSheet.Cell(row, 3).Value = trace.Stacktrace;
                                stackTraceSheet.Cell(row, 4).Value = trace.Count;
                                row++;
                            }

                            foreach (var message in messages)
                            {
                                // Dropping the time part puts every message of one day in the same
                                // bucket.
                                var date = message.CreatedDate.Date;
                                if (!messageCountsByDate.ContainsKey(date))
                                {
                                    messageCountsByDate[date] = (0, 0, 0, 0);
                                }

                                // The tuple is a value type, so counts is a copy; the write-back
                                // after the branches is what stores the increments.
                                var counts = messageCountsByDate[date];
                                if (message.Direction == "OUT")
                                {
                                    counts.Out++;
                                    if (message.Status == "ERROR")
                                    {
                                        counts.OutErrors++;
                                    }
                                }
                                else if (message.Direction == "IN")
                                {
                                    counts.In++;
                                    if (message.Status == "ERROR")
                                    {
                                        counts.InErrors++;
                                    }
                                }
                                messageCountsByDate[date] = counts;
                            }
                        }
                    }

                    // Added after the loop, so it is the third sheet and covers every database
                    // together.
                    var messageCountsSheet = workbook.Worksheets.Add("Message Counts");
                    messageCountsSheet.Cell(1, 1).Value = "Date";
                    messageCountsSheet.Cell(1, 2).Value = "OUT Messages";
                    messageCountsSheet.Cell(1, 3).Value = "IN Messages";
                    messageCountsSheet.Cell(1, 4).Value = "OUT Errors";
                    messageCountsSheet.Cell(1, 5).Value = "IN Errors";

                    int messageCountsRow = 2;
                    // Rows are in ascending date order; a day with no messages in any database
                    // gets no row.
                    foreach (var entry in messageCountsByDate.OrderBy(e => e.Key))
                    {
                        messageCountsSheet.Cell(messageCountsRow, 1).Value = entry.Key.ToString("yyyy-MM-dd");
                        messageCountsSheet.Cell(messageCountsRow, 2).Value = entry.Value.Out;
                        messageCountsSheet.Cell(messageCountsRow, 3).Value = entry.Value.In;
                        messageCountsSheet.Cell(messageCountsRow, 4).Value = entry.Value.OutErrors;
                        messageCountsSheet.Cell(messageCountsRow, 5).Value = entry.Value.InErrors;
                        messageCountsRow++;
                    }

                    workbook.SaveAs(stream);
                }

                // SaveAs leaves the stream at its end; rewinding lets the file writer and the
                // email read it from the first byte.
                stream.Position = 0;
            }
            catch (Exception ex)
            {
                Logger.Error("An error occurred while generating the report.", ex, "GenerateReport", @"C:\Users\velsarix\Source\Repos\LordaLio\Reporting\DatabaseReportGenerator.cs");
            }
            return stream;
        }


        /// <summary>
        /// Returns true only when the schema has all five tables and its databasechangelog holds a
        /// row whose MD5SUM equals LatestOxalisDEPLOYMENTID. The changelog query sits inside the
        /// table loop, so it runs once per table. Any exception, such as a missing
        /// databasechangelog table, is logged and gives false.
        /// </summary>
        private static bool SchemaHasRequiredTables(string server, string user, string password, string schema, string port, IConfiguration configuration)
        {
            var requiredTables = new List<string> { "Account", "Account_Receiver", "Message", "Message_Content", "Message_Log" };
            var connectionString = $"Server={server};Database={schema};Port={port};User={user};Password={password};";
            try
            {
                using (var connection = new MySqlConnection(connectionString))
                {
                    connection.Open();
                    foreach (var table in requiredTables)
                    {
                        using (var command = new MySqlCommand("SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = @schema AND table_name = @table", connection))
                        {
                            command.Parameters.AddWithValue("@schema", schema);
                            command.Parameters.AddWithValue("@table", table);
                            // COUNT(*) comes back as a 64-bit integer, hence the cast to long.
                            var result = (long)command.ExecuteScalar();
                            if (result == 0)
                            {
                                return false;
                            }
                        }
                        // Doubling any backtick lets the schema name be used as a quoted
                        // identifier; identifiers cannot be passed as parameters.
                        using (var command = new MySqlCommand($"SELECT COUNT(*) FROM `{schema.Replace("`", "``")}`.databasechangelog WHERE MD5SUM = @deploymentId", connection))
                        {
                            command.Parameters.AddWithValue("@deploymentId", configuration["LatestOxalisDEPLOYMENTID"]);
                            var result = (long)command.ExecuteScalar();
                            if (result == 0)
                            {
                                return false;
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"An error occurred while checking required tables for schema {schema}.", ex, "SchemaHasRequiredTables", @"C:\Users\velsarix\Source\Repos\LordaLio\Reporting\DatabaseReportGenerator.cs");
                return false;
            }
            return true;
        }


        /// <summary>
        /// FileMode.Create overwrites the previous DatabaseReport.xlsx, so only one report file is
        /// ever kept; CreateDirectory also creates missing parent folders.
        /// </summary>
        private void SaveReportToFile(MemoryStream reportStream, string reportDirectory)
        {
            try
            {
                if (!Directory.Exists(reportDirectory))
                {
                    Directory.CreateDirectory(reportDirectory);
                }

                var reportFilePath = Path.Combine(reportDirectory, "DatabaseReport.xlsx");


                using (var fileStream = new FileStream(reportFilePath, FileMode.Create, FileAccess.Write))
                {
                    reportStream.WriteTo(fileStream);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("An error occurred while saving the report to file.", ex, "SaveReportToFile", @"C:\Users\velsarix\Source\Repos\LordaLio\Reporting\DatabaseReportGenerator.cs");
            }
        }
    }
}
