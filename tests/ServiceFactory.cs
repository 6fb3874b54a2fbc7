using System.Text;
using System.Xml.Linq;
using GarlaVia;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Backend.Tests;

/// <summary>
/// The service started by its own Program, with its log folder in a fresh temporary folder and
/// the settings given.
/// </summary>
public class ServiceFactory : WebApplicationFactory<Program>
{
    public (string Key, string Value)[] Settings { get; init; } = [];

    public string LogFolder { get; } = Directory.CreateTempSubdirectory("backend-logs").FullName;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("LogFolder", LogFolder);
        foreach (var (key, value) in Settings)
        {
            builder.UseSetting(key, value);
        }
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (Directory.Exists(LogFolder)) Directory.Delete(LogFolder, true);
    }
}

public static class XmlPosting
{
    /// <summary>
    /// Posts an XML body as the ERP does and returns the root of the XML answer.
    /// </summary>
    public static async Task<XElement> PostXml(this HttpClient client, string url, string xml)
    {
        var response = await client.PostAsync(url, new StringContent(xml, Encoding.UTF8, "application/xml"));
        return XDocument.Parse(await response.Content.ReadAsStringAsync()).Root;
    }
}
