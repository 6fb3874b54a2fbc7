/*
 * Runs the built Backend.dll as a separate dotnet process with a report type as its argument and
 * settings in environment variables. Each test then checks the exit code, the console output and
 * what the run left behind. Every test gets a fresh temporary folder, deleted in Dispose. The
 * connection test stops and restarts the fixture's OxalisStandIn process.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using ClosedXML.Excel;

namespace Backend.Tests;

/// <summary>
/// The report types, run by name from the command line as the machine's scheduler runs them.
/// </summary>
[Collection("Oxalis")]
public class ReportTypeTests : IDisposable
{
    private readonly OxalisFixture _oxalis;
    private readonly string _folder = Directory.CreateTempSubdirectory("backend-report").FullName;

    public ReportTypeTests(OxalisFixture oxalis)
    {
        _oxalis = oxalis;
    }

    public void Dispose()
    {
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Output is read to the end before WaitForExit so a full pipe cannot stall the child. Keys
    /// containing __ reach nested configuration sections. The given settings are applied last, so
    /// they replace the defaults.
    /// </summary>
    private (int ExitCode, string Output) Run(string reportType, params (string, string)[] settings)
    {
        string src = Path.Combine(OxalisFixture.RepositoryRoot(), "src");
        var start = new ProcessStartInfo("dotnet", $"{AppContext.BaseDirectory}/Backend.dll {reportType}") { WorkingDirectory = src, RedirectStandardOutput = true };
        start.Environment["LogFolder"] = Path.Combine(_folder, "Logs");
        start.Environment["EmailSettings__SmtpPort"] = "1";
        foreach (var (key, value) in settings) start.Environment[key] = value;
        using var process = Process.Start(start);
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    [Fact]
    public void GenerateReport_counts_the_messages_of_each_schema_on_the_latest_deployment()
    {
        // Builds a second schema with copies of the Oxalis tables, whose changelog row records a
        // deployment other than DeploymentId. The report is expected to list only Schema.
        const string other = "oxalis_test_other";
        OxalisFixture.Execute("", $"DROP DATABASE IF EXISTS {other}; CREATE DATABASE {other}; " +
            string.Concat(new[] { "Account", "Account_Receiver", "Message", "Message_Content", "Message_Log", "databasechangelog" }
                .Select(t => $"CREATE TABLE {other}.{t} LIKE {OxalisFixture.Schema}.{t}; ")) +
            $"INSERT INTO {other}.databasechangelog (ID, AUTHOR, FILENAME, DATEEXECUTED, MD5SUM) VALUES ('old', 'old', 'old', NOW(), '8:old-deployment');");
        OxalisFixture.InsertMessage("OUT", "ERROR");
        OxalisFixture.InsertMessage("IN", "RECEIVED");
        // Expected counts are read from the whole table, since earlier tests leave their own rows
        // in it.
        long Count(string where) => (long)OxalisFixture.Execute(OxalisFixture.Schema, "SELECT COUNT(*) FROM Message WHERE " + where);

        var (exitCode, _) = Run("GenerateReport", ("ReportDirectory", _folder), ("LatestOxalisDEPLOYMENTID", OxalisFixture.DeploymentId));

        Assert.Equal(0, exitCode);
        using var workbook = new XLWorkbook(Path.Combine(_folder, "DatabaseReport.xlsx"));
        // The first two used rows are skipped as headings, which must leave exactly one data row.
        var rows = workbook.Worksheet("Summary").RowsUsed().Skip(2).ToList();
        var row = Assert.Single(rows);
        Assert.Equal(OxalisFixture.Schema, row.Cell(1).GetString());
        // Columns 2 to 7 hold the outbound total, errors and non-errors, then the same three for
        // inbound.
        Assert.Equal(new[] { Count("direction = 'OUT'"), Count("direction = 'OUT' AND status = 'ERROR'"), Count("direction = 'OUT' AND status <> 'ERROR'"),
                Count("direction = 'IN'"), Count("direction = 'IN' AND status = 'ERROR'"), Count("direction = 'IN' AND status <> 'ERROR'") },
            Enumerable.Range(2, 6).Select(c => (long)row.Cell(c).GetDouble()));
    }

    [Fact]
    public void TestOxalisConnection_sends_the_test_document_and_marks_both_copies_PROCESSED_or_answers_ERROR()
    {
        // The template's fixed URL and database are swapped for the fixture's, and the copy goes
        // to the folder given as TestFilesLocation.
        string template = File.ReadAllText(Path.Combine(OxalisFixture.RepositoryRoot(), "src", "Reporting", "TestFiles", "TestTransaction.xml"));
        File.WriteAllText(Path.Combine(_folder, "TestTransaction.xml"), template
            .Replace("http://127.0.0.1:5100/", _oxalis.StandInUrl)
            .Replace("<MySQLDatabase>oxalis</MySQLDatabase>", $"<MySQLDatabase>{OxalisFixture.Schema}</MySQLDatabase>"));
        var settings = new[] { ("TestFilesLocation", _folder), ("OxalisTestInfo_USERNAME", "connectiontest"), ("OxalisTestInfo_PASSWORD", "connectiontest-password") };

        var (exitCode, output) = Run("TestOxalisConnection", settings);

        Assert.Equal(0, exitCode);
        // Without Multiline, ^ anchors at the start of the output, so the run must print OK first.
        string uuid = Regex.Match(output, "^OK .*Message UUID: (\\S+)").Groups[1].Value;
        Assert.Equal("PROCESSED", OxalisFixture.Status(uuid, "OUT"));
        Assert.Equal("PROCESSED", OxalisFixture.Status(uuid, "IN"));

        // With the process gone, the run must exit with 1 and report the failed send. The finally
        // block restarts the process on the same URL so later tests find it.
        _oxalis.StopStandIn();
        try
        {
            var (stoppedExitCode, stoppedOutput) = Run("TestOxalisConnection", settings);
            Assert.Equal(1, stoppedExitCode);
            Assert.StartsWith("ERROR Error in sending test document", stoppedOutput);
        }
        finally
        {
            _oxalis.StartStandIn();
        }
    }
}
