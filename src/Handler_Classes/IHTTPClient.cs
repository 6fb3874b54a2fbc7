/*
 * Contract for a synchronous HTTP client that GETs a URL or POSTs string content, each returning a
 * string.
 */
namespace GarlaVia.Handler_Classes
{
    public interface IHTTPClient
    {
        // Synchronous methods  
        string Get(string url);
        string Post(string url, string content);
    }
}
