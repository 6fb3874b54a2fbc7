/*
 * Calls static members of the service directly instead of over HTTP: the node splitting and
 * joining helpers, DocumentService's statistics and send test, and the guard that lets one run per
 * key proceed. The singleton tests use real threads and wait on a ManualResetEventSlim or on timed
 * polling.
 */
using GarlaVia;
using GarlaVia.Handler_Classes;
using GarlaVia.Object_Classes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Backend.Tests;

/// <summary>
/// The public service calls that no route reaches, and the singleton rule of the inbox routes.
/// </summary>
[Collection("Oxalis")]
public class ServiceCallTests
{
    private readonly OxalisFixture _oxalis;

    public ServiceCallTests(OxalisFixture oxalis)
    {
        _oxalis = oxalis;
    }

    [Fact]
    public void SplitNode_and_ConcatNode_split_a_value_into_nodes_and_join_notes()
    {
        // Ten characters split by four give two full nodes and a two-character rest, and the <
        // comes back as plain text.
        var split = NS_Utility.SplitNode(new SplitNodeRequest { NodeValue = "abcdefgh<j", SplitLength = 4 });
        Assert.Equal("OK", split.SelectSingleNode("/TSRoot/Status").InnerText);
        Assert.Equal(new[] { "abcd", "efgh", "<j" }, split.SelectNodes("/TSRoot/SplitNode/Node").Cast<System.Xml.XmlNode>().Select(n => n.InnerText));

        var concat = NS_Utility.ConcatNode(new ConcatNodeRequest
        {
            ConcatNotes = new List<ConcatNodeRequest.Note> { new() { Text = "first " }, new() { Text = "second" } },
            Result = new ConcatNodeRequest.ResultInfo { Note = new ConcatNodeRequest.Note { LanguageID = "da" } }
        });
        // Note texts are joined in order with no separator added, and LanguageID comes from
        // Result.Note.
        Assert.Equal(("OK", "first second", "da"), (concat.Status, concat._Note.Text, concat._Note.LanguageID));
        Assert.Equal("ERROR", NS_Utility.ConcatNode(new ConcatNodeRequest()).Status);
    }

    [Fact]
    public void GetOxalisStatistics_counts_the_accounts_inbound_errors_and_SendTest_answers()
    {
        var info = OxalisFixture.MySqlInfo;
        OxalisFixture.InsertMessage("IN", "ERROR");
        object expected = OxalisFixture.Execute(OxalisFixture.Schema,
            "SELECT COUNT(*) FROM Message m JOIN Account a ON a.id = m.account_id WHERE a.username = 'direct' AND m.direction = 'IN' AND m.status = 'ERROR'");

        // The configuration comes from the running service's container.
        var statistics = DocumentService.GetOxalisStatistics("direct", info, _oxalis.Service.Services.GetRequiredService<IConfiguration>());

        Assert.Equal(("OK", expected.ToString()), (statistics.Status, statistics.Message));
        Assert.Equal("OK", DocumentService.SendTest("5790000000001", "5790000000002").Status);
    }

    [Fact]
    public async Task A_second_singleton_run_for_the_same_database_and_company_answers_HALTED()
    {
        using var release = new ManualResetEventSlim();
        // slow blocks until release is set. The delay gives both tasks time to take their keys.
        // second runs on the test thread before Set, so it must return HALTED without running
        // slow, or Set would never be reached.
        Func<IAPIResponse> slow = () => { release.Wait(); return new DocumentListResponse { Status = "OK" }; };

        var first = Task.Run(() => ActionEnrollment.runAsSingleton(slow, typeof(DocumentListResponse), "ERP", "CRONUS"));
        // Only the last argument differs, so this run is expected to proceed beside the first.
        var otherCompany = Task.Run(() => ActionEnrollment.runAsSingleton(slow, typeof(DocumentListResponse), "ERP", "OTHER"));
        await Task.Delay(500);
        var second = ActionEnrollment.runAsSingleton(slow, typeof(DocumentListResponse), "ERP", "CRONUS");
        release.Set();

        Assert.Equal("HALTED", second.Status);
        Assert.Equal("OK", (await first).Status);
        Assert.Equal("OK", (await otherCompany).Status);
    }

    [Fact]
    public async Task A_singleton_whose_holder_stops_without_removing_it_is_released_by_the_sweep()
    {
        // A fresh key keeps other tests out. The loop polls once a second, at most 180 times,
        // until the key is no longer reported.
        string key = $"Held[{Guid.NewGuid()}]";
        Assert.True(MethodProcessingTracker.AddMethodIfNotProcessing(key, int.MaxValue));

        for (int i = 0; i < 180 && MethodProcessingTracker.IsMethodBeingProcessed(key); i++) await Task.Delay(1000);

        Assert.False(MethodProcessingTracker.IsMethodBeingProcessed(key));
    }
}
