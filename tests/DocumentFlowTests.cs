using System.Text;
using System.Xml.Linq;
using GarlaVia;
using GarlaVia.Handler_Classes;
using GarlaVia.Handler_Classes.DB_EntityFramwork;
using GarlaVia.Models.LoggingDBContext;
using GarlaVia.Models.NS_ExchangeContext;
using GarlaVia.Object_Classes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Backend.Tests;

/// <summary>
/// Send, getUpdates, inbox get and getAsync, re-fetch by list and fillNavisionStatusTable, from
/// their routes through the Oxalis stand-in, MariaDB and the SQL Server stand-in.
/// </summary>
[Collection("Oxalis")]
public class DocumentFlowTests
{
    /// <summary>
    /// Company name written into every request's DatabaseInfo and also passed to the ERP context
    /// provider, so Erp() reads the same ledger's tables that the service wrote to.
    /// </summary>
    private const string Ledger = "CRONUS";
    private const string SenderEAN = "5790000000001";
    private const string ReceiverEAN = "5790000000002";
    private readonly OxalisFixture _oxalis;
    private readonly string _erpDatabase = "ERP" + Guid.NewGuid().ToString("N");
    private readonly string _loggingDatabase = "Logging" + Guid.NewGuid().ToString("N");

    public DocumentFlowTests(OxalisFixture oxalis)
    {
        _oxalis = oxalis;
    }

    /// <summary>
    /// A minimal UBL invoice whose cbc:ID is id. Tests compare stored documents with
    /// Payload("INV-1") as exact strings, so they expect the payload text to be kept unchanged.
    /// </summary>
    private static string Payload(string id) =>
        "<Invoice xmlns=\"urn:oasis:names:specification:ubl:schema:xsd:Invoice-2\" xmlns:cbc=\"urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2\">" +
        $"<cbc:UBLVersionID>2.1</cbc:UBLVersionID><cbc:CustomizationID>OIOUBL-2.1</cbc:CustomizationID><cbc:ID>{id}</cbc:ID></Invoice>";

    /// <summary>
    /// Tests that pass a fresh GUID as refId later look that GUID up as the ERP tracking id and as
    /// the Oxalis message UUID, so they expect RefID to become the message UUID. messages is raw
    /// MessageInfo XML text wrapped in Messages; it must be well-formed, or XElement.Parse throws
    /// before anything is posted.
    /// </summary>
    private string Transaction(string username, string refId = "", string payload = null, string receiverEAN = ReceiverEAN, string messages = "", bool fromList = false) =>
        new XElement("Transaction",
            new XElement("DatabaseInfo",
                new XElement("NavisionDBInfo", new XElement("SqlServer", "navsrv"), new XElement("Database", _erpDatabase)),
                XElement.Parse(OxalisFixture.MySqlInfoXml("MySQLInfo")),
                new XElement("LoggingDBInfo", new XElement("SqlServer", "logsrv"), new XElement("Database", _loggingDatabase)),
                new XElement("CompanyName", Ledger)),
            new XElement("OxalisLoginInfo", new XElement("OxalisUsername", username), new XElement("OxalisPassword", username + "-password"), new XElement("OxalisURL", _oxalis.StandInUrl)),
            new XElement("TrackingInfo", new XElement("RefID", refId)),
            new XElement("DocumentInfo", new XElement("DocumentId", "INV-1"), new XElement("TableId", 112), new XElement("Type", "Invoice"),
                new XElement("Standard", "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2"), new XElement("TypeVersion", "2.1"),
                new XElement("Profile", "Procurement-BilSim-1.0"), new XElement("Payload", payload ?? Payload("INV-1"))),
            new XElement("Sender", new XElement("EAN", SenderEAN), new XElement("KeyType", "GLN"), new XElement("CountryCode", "DK")),
            new XElement("Receiver", new XElement("EAN", receiverEAN), new XElement("KeyType", "GLN"), new XElement("CountryCode", "DK")),
            new XElement("Utility", XElement.Parse("<Messages>" + messages + "</Messages>"), new XElement("GetDocumentsFromList", fromList))).ToString();

    /// <summary>
    /// One Messages entry holding the UUID and the status the caller last knew. getUpdates compares
    /// that status with the one stored in Oxalis.
    /// </summary>
    private static string Message(string uuid, string status, string docNumber = "INV-1") =>
        $"<MessageInfo><UUID>{uuid}</UUID><Status>{status}</Status><DocNumber>{docNumber}</DocNumber><TableID>112</TableID></MessageInfo>";

    /// <summary>
    /// Opens the ERP context through the service's own provider and configuration. A test that runs
    /// its own ServiceFactory passes it here so the reads go through that service.
    /// </summary>
    private EdeliveryNSContext Erp(ServiceFactory service = null)
    {
        service ??= _oxalis.Service;
        return service.Services.GetRequiredService<INSDBContextProvider>().CreateDbContext(
            service.Services.GetRequiredService<IConfiguration>(), new MicrosoftDatabaseHandler("navsrv", _erpDatabase, false).ConnectionString, Ledger);
    }

    private IConfiguration Configuration => _oxalis.Service.Services.GetRequiredService<IConfiguration>();

    private LoggingDBContext Logging()
    {
        string connectionString = new MicrosoftDatabaseHandler("logsrv", _loggingDatabase, false).ConnectionString;
        return new LoggingDBContext(new DbContextOptionsBuilder<LoggingDBContext>().UseSqlServer(connectionString).Options, connectionString);
    }

    /// <summary>
    /// Fails the test at once unless Status is OK, so callers always get the UUID of a send that
    /// was accepted.
    /// </summary>
    private async Task<string> Send(string username = "sender", string receiverEAN = ReceiverEAN)
    {
        var answer = await _oxalis.Post("api/Outbox/send?waitResponse=true", Transaction(username, receiverEAN: receiverEAN));
        Assert.Equal("OK", answer.Element("Status").Value);
        return answer.Element("MessageUUID").Value;
    }

    /// <summary>
    /// Polls up to 100 times, 100 ms apart (about 10 seconds), then asserts the condition one last
    /// time. A condition that becomes true during the wait passes; one that never does fails on
    /// that final check.
    /// </summary>
    private static async Task Eventually(Func<bool> condition)
    {
        for (int i = 0; i < 100 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }

    [Fact]
    public async Task Send_delivers_the_document_and_writes_the_logging_and_exchange_rows()
    {
        string uuid = await Send();

        Assert.Equal("SENT", OxalisFixture.Status(uuid, "OUT"));
        Assert.Equal("RECEIVED", OxalisFixture.Status(uuid, "IN"));
        Assert.Equal(Payload("INV-1"), new LoggingDB(new LoggingDBInfo { SqlServer = "logsrv", Database = _loggingDatabase }, false, false).SelectDocument(uuid, SenderEAN, "OUT"));
        using var erp = Erp();
        var row = erp.NsTsExchanges.Single(e => e.TrackingId == uuid);
        Assert.Equal("OK", row.TsStatus);
        Assert.Equal("Invoice", row.Root);
        Assert.Equal(ReceiverEAN, row.ReceiverPartyIdentifier);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Send_without_waiting_answers_at_once_and_still_writes_the_rows(bool enableRealAsync)
    {
        // A separate service so that EnableRealAsync can differ per case. The ERP is then read
        // through this service rather than the fixture's.
        using var service = new ServiceFactory { Settings = [("EnableRealAsync", enableRealAsync.ToString())] };
        using var client = service.CreateClient();
        string uuid = Guid.NewGuid().ToString();

        var answer = await client.PostXml("api/Outbox/send?waitResponse=false", Transaction("sender", uuid));

        Assert.Equal("Running Send Async", answer.Element("Message").Value);
        // The answer comes back before the work finishes, so the exchange row is polled for
        // instead of read at once.
        await Eventually(() => { using var erp = Erp(service); return erp.NsTsExchanges.Any(e => e.TrackingId == uuid); });
        Assert.Equal("SENT", OxalisFixture.Status(uuid, "OUT"));
    }

    [Fact]
    public async Task Send_of_a_payload_that_is_not_XML_answers_ERROR_and_the_exchange_row_holds_the_error()
    {
        string uuid = Guid.NewGuid().ToString();

        // A payload that is not XML cannot be put into the SBD, so the test expects an ERROR
        // exchange row and no OUT message in Oxalis at all.
        var answer = await _oxalis.Post("api/Outbox/send?waitResponse=true", Transaction("sender", uuid, "not xml"));

        Assert.Equal("ERROR", answer.Element("Status").Value);
        using var erp = Erp();
        var row = erp.NsTsExchanges.Single(e => e.TrackingId == uuid);
        Assert.Equal("ERROR", row.TsStatus);
        Assert.Contains("Payload could not be added to SBD", row.ErrorMessage);
        Assert.Null(OxalisFixture.Status(uuid, "OUT"));
    }

    [Fact]
    public async Task GetUpdates_reports_changed_and_unknown_messages_and_updates_their_rows()
    {
        // sent changes from the AWAITING RESPONSE it is listed with to SENT. failed changes from
        // UNSENT to ERROR. unknown is absent from Oxalis. unchanged is listed as SENT, matching
        // Oxalis, so it is left out of DocumentUUIDs.
        string sent = await Send();
        string failed = await Send(receiverEAN: "5790000009999");
        string unknown = Guid.NewGuid().ToString();
        string unchanged = await Send();

        var answer = await _oxalis.Post("api/Outbox/getUpdates",
            Transaction("sender", messages: Message(sent, "AWAITING RESPONSE") + Message(failed, "UNSENT") + Message(unknown, "UNSENT") + Message(unchanged, "SENT")));

        Assert.Equal("OK", answer.Element("Status").Value);
        // Assert.Equal on sequences also checks order, so the reported UUIDs must keep the order
        // of the request's Messages list.
        Assert.Equal(new[] { sent, failed, unknown }, answer.Element("DocumentUUIDs").Elements().Select(e => e.Value));
        using var erp = Erp();
        // Two OK rows for sent: one written by Send, one by the update.
        Assert.Equal(new[] { "OK", "OK" }, erp.NsTsExchanges.Where(e => e.TrackingId == sent).OrderBy(e => e.EntryNo).Select(e => e.TsStatus));
        Assert.Equal("ERROR", erp.NsTsExchanges.Where(e => e.TrackingId == failed).OrderBy(e => e.EntryNo).Last().TsStatus);
        Assert.Equal("Document not found in Oxalis", erp.NsTsExchanges.Single(e => e.TrackingId == unknown).ErrorMessage);
        using var logging = Logging();
        Assert.Contains("receives for 0088:5790000009999", logging.TblDocuments.Single(d => d.TrackingId == failed).ErrorMessage);
        // The test expects no AccountMessage rows left for account sender among the three messages
        // Oxalis knows; unknown is not counted.
        Assert.Equal(0L, OxalisFixture.Execute(OxalisFixture.Schema,
            "SELECT COUNT(*) FROM AccountMessage m JOIN Account a ON a.id = m.account_id WHERE a.username = 'sender' AND m.message_uuid IN (@a, @b, @c)",
            ("@a", sent), ("@b", failed), ("@c", unchanged)));

        // With an empty Messages list the route reports "No documents selected".
        var none = await _oxalis.Post("api/Outbox/getUpdates", Transaction("sender"));
        Assert.Equal("No documents selected", none.Element("Message").Value);
    }

    [Fact]
    public async Task GetUpdates_goes_on_after_an_exchange_row_that_the_ERP_refuses()
    {
        string unknown = Guid.NewGuid().ToString();
        string sent = await Send();

        var answer = await _oxalis.Post("api/Outbox/getUpdates",
            Transaction("sender", messages: Message(unknown, "UNSENT", "INV-" + new string('1', 30)) + Message(sent, "AWAITING RESPONSE")));

        Assert.Equal("OK", answer.Element("Status").Value);
        using var erp = Erp();
        Assert.Equal(2, erp.NsTsExchanges.Count(e => e.TrackingId == sent));
    }

    /// <summary>
    /// The version is read from MessageHeader's version attribute both with a prefix and in the
    /// default namespace, and must end the DOCUMENTID scope's InstanceIdentifier after "##".
    /// </summary>
    [Theory]
    [InlineData("<nk:Message xmlns:nk=\"http://rep.oio.dk/oes.dk/nemkonto.ebms/xml/schemas/2006/05/01/\"><nk:MessageHeader messageType=\"Payment\" version=\"3.0\" /></nk:Message>", "NKS::3.0")]
    [InlineData("<Message xmlns=\"http://rep.oio.dk/oes.dk/nemkonto.ebms/xml/schemas/2006/05/01/\"><MessageHeader version=\"2.0\" /></Message>", "NKS::2.0")]
    public async Task Send_takes_the_scope_version_from_a_nemkonto_MessageHeader(string payload, string version)
    {
        var answer = await _oxalis.Post("api/Outbox/send?waitResponse=true", Transaction("sender", payload: payload));

        var sbd = new MySQLHandler(OxalisFixture.MySqlInfo, Configuration).GetSpecificSBDasXmlDocumentFromMysql(answer.Element("MessageUUID").Value, "OUT");
        Assert.EndsWith("##" + version, sbd.SBDH.BusinessScope.Scope.First(s => s.Type == "DOCUMENTID").InstanceIdentifier);
    }

    [Fact]
    public async Task An_outgoing_document_and_its_stacktrace_are_read_from_its_outgoing_copy()
    {
        string failed = await Send(receiverEAN: "5790000009999");
        var login = new OxalisInfo { OxalisUsername = "sender", OxalisPassword = "sender-password", OxalisURL = _oxalis.StandInUrl };

        // Both reads must use the outgoing copy, direction OUT: it alone carries the stacktrace
        // and the SBD with the undeliverable receiver.
        var outboxCopy = new Outbox(login, new MySQLHandler(OxalisFixture.MySqlInfo, Configuration)).getOutboxElement(failed, true);
        var logEntry = new OxalisErrorCorrection(login, OxalisFixture.MySqlInfo, Configuration).GetDocument("ERROR", new listMessageResponseMessages
        {
            messageUuid = failed, direction = "OUT", status = "ERROR", sender = "iso6523-actorid-upis::0088:" + SenderEAN, receiver = "iso6523-actorid-upis::0088:5790000009999"
        });

        Assert.Equal("0088:5790000009999", outboxCopy.SBDH.Receiver.Identifier.IdentifierValue);
        Assert.Contains("receives for 0088:5790000009999", Encoding.UTF8.GetString(logEntry.Stacktrace));
        Assert.Contains("0088:5790000009999", Encoding.UTF8.GetString(logEntry.XmlSBDH));
    }

    [Fact]
    public async Task Inbox_get_saves_a_delivered_document_and_marks_it_CREATED()
    {
        string uuid = await Send();

        var answer = await _oxalis.Post("api/Inbox/get", Transaction("receiver"));

        Assert.Equal("OK", answer.Element("Status").Value);
        Assert.Contains(uuid, answer.Element("DocumentUUIDs").Elements().Select(e => e.Value));
        Assert.Equal("CREATED", OxalisFixture.Status(uuid, "IN"));
        Assert.Equal(Payload("INV-1"), new LoggingDB(new LoggingDBInfo { SqlServer = "logsrv", Database = _loggingDatabase }, false, false).SelectDocument(uuid, ReceiverEAN, "IN"));
        using var erp = Erp();
        // Single requires exactly one exchange row with SendDocumentResponse 0 for this UUID.
        Assert.Equal("0", erp.NsTsExchanges.Single(e => e.TrackingId == uuid && e.SendDocumentResponse == 0).SendDocumentResponse.ToString());
    }

    [Fact]
    public async Task Inbox_getAsync_saves_the_document_in_the_background()
    {
        string uuid = await Send();

        var answer = await _oxalis.Post("api/Inbox/getAsync", Transaction("receiver"));

        Assert.Equal("Running Async", answer.Element("Message").Value);
        await Eventually(() => OxalisFixture.Status(uuid, "IN") == "CREATED");
        using var erp = Erp();
        Assert.Single(erp.NsTsExchanges.Where(e => e.TrackingId == uuid && e.SendDocumentResponse == 0));
    }

    [Fact]
    public async Task Inbox_get_by_list_fetches_a_failed_document_again_and_error_marks_it()
    {
        string uuid = await Send();
        await _oxalis.Post("api/Inbox/get", Transaction("receiver"));
        // Sets the delivered IN copy to ERROR through the service's own route, so the next fetch
        // must come from the list rather than from new messages.
        await _oxalis.Post($"api/Inbox/updateDocumentStatus?messageUUID={uuid}&status=ERROR&navDB=Oxalis", OxalisFixture.MySqlInfoXml());

        var answer = await _oxalis.Post("api/Inbox/get", Transaction("receiver", messages: Message(uuid, "ERROR"), fromList: true));

        Assert.Equal("OK", answer.Element("Status").Value);
        // The refetch marks the copy CREATED again, counts one error-marked entry, and adds a
        // second exchange row to the one from the first fetch.
        Assert.Equal("CREATED", OxalisFixture.Status(uuid, "IN"));
        using var erp = Erp();
        Assert.Equal(1, erp.NsTsErrorMarkedEntries.Single(e => e.TrackingId == uuid).ErrorMarkedEntry);
        Assert.Equal(2, erp.NsTsExchanges.Count(e => e.TrackingId == uuid && e.SendDocumentResponse == 0));
        using var logging = Logging();
        Assert.Equal("No stacktrace available", logging.TblDocuments.Single(d => d.TrackingId == uuid && d.RefTrackingId == "").ErrorMessage);
    }

    [Fact]
    public async Task FillNavisionStatusTable_brings_the_ERP_error_table_in_line_with_Oxalis()
    {
        string failed = await Send();
        // A delivered message set to ERROR, which the status table should then list. The row added
        // below stands for an entry that Oxalis no longer reports as ERROR.
        await _oxalis.Post($"api/Inbox/updateDocumentStatus?messageUUID={failed}&status=ERROR&navDB=Oxalis", OxalisFixture.MySqlInfoXml());
        using (var erp = Erp())
        {
            erp.NsTsOxalisErrors.Add(new NsTsOxalisError { MessageId = "solved-long-ago", DocumentStatus = "ERROR", Date = DateTime.Now });
            erp.SaveChanges();
        }

        var answer = await _oxalis.Post("api/Inbox/fillNavisionStatusTable?status=ERROR", Transaction("receiver"));
        // A second run with the same input; the Single below shows it adds no duplicate row for
        // the message.
        await _oxalis.Post("api/Inbox/fillNavisionStatusTable?status=ERROR", Transaction("receiver"));

        Assert.Equal("OK", answer.Element("Status").Value);
        using var after = Erp();
        var row = after.NsTsOxalisErrors.Single(e => e.MessageId == failed);
        Assert.Equal("0088:" + SenderEAN, row.Sender);
        Assert.Equal("Invoice", row.DocumentType);
        Assert.Equal("INV-1", row.PresumedId);
        // Rows whose message Oxalis no longer reports with the given status are removed.
        Assert.False(after.NsTsOxalisErrors.Any(e => e.MessageId == "solved-long-ago"));
    }
}
