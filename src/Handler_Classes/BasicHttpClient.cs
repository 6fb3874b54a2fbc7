/*
 * Sends GET and POST requests, each with a fixed Basic authorization header, to URLs made by
 * appending a resource path to one base URL, and returns each response body as text. The
 * constructor checks the three settings and sets the header once on a single HttpClient, so every
 * later call reuses it. Both request methods block on the async calls through .Result and pass the
 * response to HandleResponse, which either returns the body or throws.
 */
using System.Net.Http.Headers;
using System.Text;

namespace GarlaVia.Handler_Classes
{
    public class BasicHttpClient : IHTTPClient
    {
        private readonly HttpClient _httpClient;
        public string? BasicAuthUserName { get; set; }
        private string BasicAuthPassword { get; set; }
        private string BaseUrl { get; set; }

        /// <summary>
        /// All three arguments must be non-blank; otherwise an ArgumentException naming the
        /// parameter is thrown before any client is created.
        /// </summary>
        public BasicHttpClient(string basicAuthUsername, string basicAuthPassword, string baseURL)
        {

            if (string.IsNullOrWhiteSpace(basicAuthUsername))
                throw new ArgumentException("Username cannot be null or empty", nameof(basicAuthUsername));
            if (string.IsNullOrWhiteSpace(basicAuthPassword))
                throw new ArgumentException("Password cannot be null or empty", nameof(basicAuthPassword));
            if (string.IsNullOrWhiteSpace(baseURL))
                throw new ArgumentException("Base URL cannot be null or empty", nameof(baseURL));

            BasicAuthUserName = basicAuthUsername;
            BasicAuthPassword = basicAuthPassword;
            BaseUrl = baseURL;
            _httpClient = new HttpClient();
            AddBasicAuthHeader(BasicAuthUserName, BasicAuthPassword);
        }

        /// <summary>
        /// The URL is plain string concatenation, so the base URL must end where the resource
        /// begins; for example, "base/" + "items" gives "base/items".
        /// </summary>
        public string Get(string resource)
        {
            var result = _httpClient.GetAsync(BaseUrl + resource).Result;

            return HandleResponse(result);
        }

        public string Post(string resource, string content)
        {
            var requestContent = new StringContent(content, Encoding.UTF8, "application/xml");
            var result = _httpClient.PostAsync(BaseUrl + resource, requestContent).Result;

            return HandleResponse(result);
        }

        /// <summary>
        /// The header is set on DefaultRequestHeaders, so it goes with every request this client
        /// sends; the value is Base64 of the ASCII bytes of "username:password".
        /// </summary>
        private void AddBasicAuthHeader(string username, string password)
        {
            var byteArray = Encoding.ASCII.GetBytes($"{username}:{password}");
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(byteArray));
        }

        /// <summary>
        /// A failure status whose body starts with "&lt;" is returned as if it had succeeded, so
        /// XML error bodies reach the caller as text; any other failure throws HttpRequestException
        /// carrying the status code and body.
        /// </summary>
        private string HandleResponse(HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode)
            {
                var content = response.Content.ReadAsStringAsync().Result;
                return content;
            }
            else
            {
                var content = response.Content.ReadAsStringAsync().Result;
                if (content.StartsWith("<"))
                {
                    return content;
                }
                else
                {
                    throw new HttpRequestException($"Error: {response.StatusCode}, Content: {content}");
                }
            }
        }
    }
}
