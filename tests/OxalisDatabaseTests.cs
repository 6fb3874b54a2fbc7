/*
 * Drives the service's Oxalis routes and its NHR lookup over HTTP. Each test seeds Message rows
 * straight into MariaDB through the shared OxalisFixture, posts XML carrying the MySQL connection
 * details, then checks the XML answer. Where a row should change, the test reads its status back
 * from the database. Every class in the Oxalis collection shares one schema, so each test works on
 * its own fresh UUID. The last test starts a second service to check its startup migration log.
 */
using System.Xml.Linq;

namespace Backend.Tests;

/// <summary>
/// The jobs on the Oxalis database and the NHR lookup, against MariaDB and the stand-in.
/// </summary>
[Collection("Oxalis")]
public class OxalisDatabaseTests
{
    private readonly OxalisFixture _oxalis;

    public OxalisDatabaseTests(OxalisFixture oxalis)
    {
        _oxalis = oxalis;
    }

    [Fact]
    public async Task UpdateDocumentStatus_sets_an_inbound_status_and_refuses_an_invalid_one()
    {
        string uuid = OxalisFixture.InsertMessage("IN", "RECEIVED");

        var ok = await _oxalis.Post($"api/Inbox/updateDocumentStatus?messageUUID={uuid}&status=PROCESSED&navDB=Oxalis", OxalisFixture.MySqlInfoXml());
        Assert.Equal("OK", ok.Element("Status").Value);
        Assert.Equal("PROCESSED", OxalisFixture.Status(uuid, "IN"));

        // SENT is refused for an inbound copy, and the refused call leaves the stored PROCESSED in
        // place.
        var refused = await _oxalis.Post($"api/Inbox/updateDocumentStatus?messageUUID={uuid}&status=SENT&navDB=Oxalis", OxalisFixture.MySqlInfoXml());
        Assert.Equal("ERROR", refused.Element("Status").Value);
        Assert.Equal("PROCESSED", OxalisFixture.Status(uuid, "IN"));
    }

    [Fact]
    public async Task GetMessageStatus_answers_the_outbound_status_or_UNSENT()
    {
        string uuid = OxalisFixture.InsertMessage("OUT", "SENT");

        var sent = await _oxalis.Post($"api/Outbox/GetMessageStatus?messageUUID={uuid}&navDB=Oxalis", OxalisFixture.MySqlInfoXml());
        Assert.Equal("SENT", sent.Element("Message").Value);
        // A UUID with no row and an empty messageUUID both answer UNSENT.
        var unknown = await _oxalis.Post($"api/Outbox/GetMessageStatus?messageUUID={Guid.NewGuid()}&navDB=Oxalis", OxalisFixture.MySqlInfoXml());
        Assert.Equal("UNSENT", unknown.Element("Message").Value);
        var empty = await _oxalis.Post("api/Outbox/GetMessageStatus?messageUUID=&navDB=Oxalis", OxalisFixture.MySqlInfoXml());
        Assert.Equal("UNSENT", empty.Element("Message").Value);
    }

    [Fact]
    public async Task ChangeStatus_changes_the_inbound_or_the_outbound_copy()
    {
        // Reusing the UUID gives an outbound and an inbound row that differ only in direction, so
        // INorOut alone picks the row that changes.
        string uuid = OxalisFixture.InsertMessage("OUT", "SENT");
        OxalisFixture.InsertMessage("IN", "RECEIVED", uuid);

        await _oxalis.Post($"api/Utility/ChangeStatus?messageUUID={uuid}&status=PROCESSED&INorOut=In", OxalisFixture.MySqlInfoXml());
        Assert.Equal("PROCESSED", OxalisFixture.Status(uuid, "IN"));
        Assert.Equal("SENT", OxalisFixture.Status(uuid, "OUT"));

        await _oxalis.Post($"api/Utility/ChangeStatus?messageUUID={uuid}&status=PROCESSED&INorOut=Out", OxalisFixture.MySqlInfoXml());
        Assert.Equal("PROCESSED", OxalisFixture.Status(uuid, "OUT"));
    }

    [Fact]
    public async Task GetNewMessages_lists_a_message_after_it_is_inserted()
    {
        string uuid = OxalisFixture.InsertMessage("IN", "RECEIVED");
        // The user name is the account InsertMessage writes under, so the new row is one of this
        // account's messages.
        string transaction = $"<Transaction><DatabaseInfo>{OxalisFixture.MySqlInfoXml("MySQLInfo")}</DatabaseInfo>" +
            "<OxalisLoginInfo><OxalisUsername>direct</OxalisUsername></OxalisLoginInfo></Transaction>";

        var list = await _oxalis.Post("api/Utility/getnewmessages?navDB=Oxalis", transaction);

        // Messages from earlier tests may be listed as well, so this one is picked by UUID.
        var message = list.Elements("DocumentStatusResponse").Single(m => m.Element("MessageUUID").Value == uuid);
        Assert.Equal("RECEIVED", message.Element("Status").Value);
    }

    /// <summary>
    /// For the same key, one profile is found on EDELIVERY, and another is found on PEPPOL only
    /// when IsApplicationResponse is true. An unknown key finds nothing. Both NOT FOUND rows come
    /// with an empty Network.
    /// </summary>
    [Theory]
    [InlineData("5790000000002", false, "Procurement-BilSim-1.0", "FOUND", "EDELIVERY")]
    [InlineData("5790000000002", true, "Reminder-1.0", "FOUND", "PEPPOL")]
    [InlineData("5790000000002", false, "Reminder-1.0", "NOT FOUND", "")]
    [InlineData("5790000009999", false, "Procurement-BilSim-1.0", "NOT FOUND", "")]
    public async Task NHR_lookup_finds_the_profile_on_its_network(string key, bool applicationResponse, string profile, string status, string network)
    {
        // bool.ToString gives True or False, hence the lowering to true and false.
        string request = $"<NHRLookupRequest><BaseURL>{_oxalis.StandInUrl}</BaseURL><KeyType>GLN</KeyType><Key>{key}</Key>" +
            $"<IsApplicationResponse>{applicationResponse.ToString().ToLower()}</IsApplicationResponse><NavProfiles><string>{profile}</string></NavProfiles></NHRLookupRequest>";

        var answer = await _oxalis.Post("api/Utility/NHR?navDB=Oxalis", request);

        Assert.Equal(status, answer.Element("Status").Value);
        Assert.Equal(network, answer.Element("Network").Value);
    }

    [Fact]
    public async Task NHR_lookup_goes_only_to_a_configured_registry()
    {
        // The URL differs from the configured NHRBaseURLs entry only in naming the host localhost,
        // and the lookup is still expected to answer ERROR.
        string request = $"<NHRLookupRequest><BaseURL>{_oxalis.StandInUrl.Replace("127.0.0.1", "localhost")}</BaseURL><KeyType>GLN</KeyType><Key>5790000000002</Key>" +
            "<IsApplicationResponse>false</IsApplicationResponse><NavProfiles><string>Procurement-BilSim-1.0</string></NavProfiles></NHRLookupRequest>";

        var answer = await _oxalis.Post("api/Utility/NHR?navDB=Oxalis", request);

        Assert.Equal("ERROR", answer.Element("Status").Value);
    }

    [Fact]
    public async Task The_start_migrates_each_Oxalis_schema_again_and_leaves_other_schemas_alone()
    {
        string today = DateTime.Today.ToString("yyyy-MM-dd");
        // CreateClient starts this second host and its startup work. Its logs go to its own
        // temporary folder, which Dispose deletes, so they are read inside the using block.
        using (var second = new ServiceFactory())
        {
            second.CreateClient();
            string log = Logs(second.LogFolder);
            Assert.Contains(OxalisFixture.Schema + " migrated successfully.", log);
            Assert.DoesNotContain(" ERROR ", log);
            Assert.DoesNotContain(OxalisFixture.EmptySchema, log);
        }
        // The Oxalis schema now has AccountMessage, while EmptySchema, created with only a Message
        // table, gained no other table.
        Assert.Equal(1L, OxalisFixture.Execute(OxalisFixture.Schema, "SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = DATABASE() AND table_name = 'AccountMessage'"));
        Assert.Equal(0L, OxalisFixture.Execute(OxalisFixture.EmptySchema, "SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = DATABASE() AND table_name <> 'Message'"));
    }

    private static string Logs(string folder) =>
        string.Concat(Directory.GetFiles(folder).Select(File.ReadAllText));
}
