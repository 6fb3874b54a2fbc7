/*
 * Works against the ERP and logging databases through the service's own classes and one route. The
 * class shares a single ServiceFactory through IClassFixture rather than the Oxalis collection.
 * Each test names its database with a new Guid, so tests never share rows. The ledger test builds
 * its EF contexts from the provider registered in the service's container.
 */
using System.Xml.Linq;
using GarlaVia;
using GarlaVia.Handler_Classes.DB_EntityFramwork;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Backend.Tests;

/// <summary>
/// The ERP and logging databases (SQL Server in production, its stand-in here).
/// </summary>
public class SqlServerDatabaseTests : IClassFixture<ServiceFactory>
{
    private readonly ServiceFactory _factory;
    private readonly HttpClient _client;

    public SqlServerDatabaseTests(ServiceFactory factory)
    {
        _factory = factory;
        _client = factory.CreateClient();
    }

    /// <summary>
    /// The body carries only the server and the database, and navDB names LoggingTest.
    /// </summary>
    private async Task<XElement> GetDocument(LoggingDBInfo info, string uuid, string receiver)
    {
        string body = $"<LoggingDBInfo><SqlServer>{info.SqlServer}</SqlServer><Database>{info.Database}</Database></LoggingDBInfo>";
        return await _client.PostXml($"api/Inbox/getDocument?messageUUID={uuid}&Receiver={receiver}&navDB=LoggingTest", body);
    }

    [Fact]
    public async Task GetDocument_returns_the_document_the_logging_db_holds_for_the_uuid_and_receiver()
    {
        var info = new LoggingDBInfo { SqlServer = "logsrv", Database = "Logging" + Guid.NewGuid().ToString("N") };
        string uuid = Guid.NewGuid().ToString();
        var loggingDB = new LoggingDB(info, false, false);
        // An inbound and an outbound document share one UUID. A fresh LoggingDB then adds a second
        // inbound row with the same content, so the route's answer is the same whichever inbound
        // row it picks.
        loggingDB.InsertIntoLoggingDb(uuid, "5790000000001", "5790000000002", "Inbound_Invoice", "", "", false, "<Invoice>in</Invoice>");
        loggingDB.InsertIntoLoggingDb(uuid, "5790000000002", "5790000000001", "Invoice", uuid, "", false, "<Invoice>out</Invoice>");
        new LoggingDB(info, false, false).InsertIntoLoggingDb(uuid, "5790000000001", "5790000000002", "Inbound_Invoice", "", "second copy", false, "<Invoice>in</Invoice>");

        var found = await GetDocument(info, uuid, "5790000000002");
        Assert.Equal("OK", found.Element("Status").Value);
        Assert.Equal("<Invoice>in</Invoice>", found.Element("Message").Value);
        Assert.Equal("<Invoice>out</Invoice>", loggingDB.SelectDocument(uuid, "5790000000002", "OUT"));

        // For an unknown UUID the error text itself is the Status, not ERROR.
        var missing = await GetDocument(info, Guid.NewGuid().ToString(), "5790000000002");
        Assert.Equal("Could not get document from loggingdb", missing.Element("Status").Value);
    }

    [Fact]
    public void Two_ledgers_in_one_ERP_database_write_to_their_own_tables()
    {
        var provider = _factory.Services.GetRequiredService<INSDBContextProvider>();
        var configuration = _factory.Services.GetRequiredService<IConfiguration>();
        var erp = new NavisionDBInfo { SqlServer = "navsrv", Database = "ERP" + Guid.NewGuid().ToString("N") };
        string trackingId = Guid.NewGuid().ToString();

        // LedgerA inserts the tracking id twice through two handlers, while LedgerB is only
        // created and disposed. One LedgerA row and none for LedgerB show that the repeat added
        // nothing and that each ledger keeps its own table.
        var ledgerA = new NavisionDBHandler(provider, configuration, erp, "LedgerA", false, false, "");
        ledgerA.InsertIntoNSTSErrorMarkedEntries(trackingId);
        ledgerA.DisposeEF();
        new NavisionDBHandler(provider, configuration, erp, "LedgerA", false, false, "").InsertIntoNSTSErrorMarkedEntries(trackingId);
        var ledgerB = new NavisionDBHandler(provider, configuration, erp, "LedgerB", false, false, "");
        ledgerB.DisposeEF();

        // Both contexts use the same connection string, so only the ledger name tells their tables
        // apart.
        string connectionString = ledgerA.ConnectionString;
        using var contextA = provider.CreateDbContext(configuration, connectionString, "LedgerA");
        using var contextB = provider.CreateDbContext(configuration, connectionString, "LedgerB");
        Assert.Single(contextA.NsTsErrorMarkedEntries.Where(e => e.TrackingId == trackingId));
        Assert.Empty(contextB.NsTsErrorMarkedEntries.Where(e => e.TrackingId == trackingId));
    }
}
