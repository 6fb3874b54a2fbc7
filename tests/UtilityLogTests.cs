/*
 * Integration tests call the Utility getLog endpoint through an HTTP client from a shared
 * ServiceFactory fixture, and also call the NS_Utility message builders directly. The log test
 * works because a getLog call itself logs a line containing its date argument. Its first call
 * therefore plants a marker that later queries must find only under that day and database.
 */
using System.Xml;
using System.Xml.Linq;
using GarlaVia.Handler_Classes;

namespace Backend.Tests;

public class UtilityLogTests : IClassFixture<ServiceFactory>
{
    private readonly HttpClient _client;

    public UtilityLogTests(ServiceFactory factory)
    {
        _client = factory.CreateClient();
    }

    /// <summary>
    /// Returns the root's Value, which joins all descendant text. Only the date is escaped, because
    /// a marker date contains a space and colons.
    /// </summary>
    private async Task<string> GetLog(string date, string navDB)
    {
        string body = await _client.GetStringAsync($"api/Utility/getLog?date={Uri.EscapeDataString(date)}&navDB={navDB}");
        return XDocument.Parse(body).Root.Value;
    }

    [Fact]
    public async Task GetLog_returns_the_lines_logged_that_day_for_that_database()
    {
        string today = DateTime.Today.ToString("yyyy-MM-dd");
        string marker = today + " 01:02:03";
        await GetLog(marker, "LedgerA");

        Assert.Contains("getting log for " + marker, await GetLog(today, "LedgerA"));
        Assert.DoesNotContain(marker, await GetLog(today, "LedgerB"));
        Assert.DoesNotContain(marker, await GetLog(DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"), "LedgerA"));
    }

    [Theory]
    [InlineData("")]
    [InlineData("not-a-date")]
    public async Task GetLog_answers_ERROR_for_an_empty_or_bad_date(string date)
    {
        string body = await _client.GetStringAsync($"api/Utility/getLog?date={date}&navDB=LedgerA");
        Assert.Equal("ERROR", XDocument.Parse(body).Root.Element("Status").Value);
    }

    [Fact]
    public void The_HTTP_forms_of_the_error_and_info_messages_are_well_formed_XML_escaped_once()
    {
        // Forty markup fragments must come back as literal text, showing the builder escaped them
        // exactly once.
        string message = string.Concat(Enumerable.Repeat("<cbc:ID>1</cbc:ID> ", 40));
        var error = new XmlDocument();
        error.LoadXml(NS_Utility.ERRORHandler_BuildErrorMessage("Outbox", "Send", "TraceIt", message));
        Assert.Contains("<cbc:ID>1</cbc:ID>", error.SelectSingleNode("/TSRoot/Message").InnerText);

        var info = new XmlDocument();
        info.LoadXml(NS_Utility.INFOHandler_BuildINFOMessage("Outbox", "Send", "a & b"));
        Assert.Equal("OK", info.SelectSingleNode("/TSRoot/Status").InnerText);
        // Only one level of escaping is undone by parsing, so a raw "a & b" proves no double
        // escaping.
        Assert.EndsWith("Message=a & b", info.SelectSingleNode("/TSRoot/Message").InnerText);
    }
}
