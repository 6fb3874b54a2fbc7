/*
 * Issues the access point's HTTP calls through the BasicHttpClient Get and Post helpers and turns
 * the XML replies into typed objects. Paths are built from a BoxType's display name and a message
 * UUID. DeserializeResponse parses each body and picks one of five types from its root element
 * name, so callers get an untyped object and test its type. HandleResponse lets callers reject
 * anything outside those five types.
 */
using Microsoft.OpenApi.Extensions;
using System.Data.SqlTypes;
using System.Security;
using System.Xml;
using System.Xml.Serialization;

namespace GarlaVia.Handler_Classes
{
    public class OxalisClient : BasicHttpClient
    {
        /// <summary>
        /// Its display name forms the first path segment of the box requests.
        /// </summary>
        public enum BoxType
        {
            Inbox,
            Outbox
        }

        public int total;
        public int page;
        public int pageSize;
        public int pages;

        public OxalisClient(string basicAuthUsername, string basicAuthPassword, string baseUrl) : base(basicAuthUsername, basicAuthPassword, baseUrl)
        {

        }
        public object GetMessageList(
            BoxType box,
            string status, int page)
        {
            // Example: BoxType.Inbox, status "NEW" and page 2 give "/" plus the lowercased display
            // name plus "?status=NEW&page=2"; status is concatenated as given.
            string urlpath = "/" + box.GetDisplayName().ToLower() + "?status=" + status + "&page=" + page;
            string result = base.Get(urlpath);

            return DeserializeResponse(result);
        }
        public void UpdateInboxElement(string uuid, string newStatus)
        {
            // The new status travels as an XML-serialized UpdateStatusRequest; the reply from Post
            // is discarded, so this method does not check whether the update was accepted.
            GarlaVia.Object_Classes.UpdateStatusRequest request = new GarlaVia.Object_Classes.UpdateStatusRequest(newStatus);
            string requestBody = NS_Utility.SerializeToXmlString(request);
            Post($"inbox/" + uuid, requestBody);
            
        }
        public string GetElement(string uuid, BoxType box)
        {
            // Returns the raw reply text, leaving parsing to the caller.
            return Get(box.GetDisplayName() + "/" + uuid);
        }

        public object GetStatus(string uuid)
        {
            string result = Get(uuid + "/status");
            // CanBeEmpty turns an empty reply into String.Empty; a non-empty one must still have
            // one of the five known root elements.
            return DeserializeResponse(result, true);
        }

        public object GetDocumentLog(string uuid, BoxType box)
        {
            string result = Get(box.GetDisplayName() + "/" + uuid + "/document-log");
            return DeserializeResponse(result);
        }
        

        public object Getbox(BoxType box)
        {
            string result = Get("/" + box.GetDisplayName());
            return DeserializeResponse(result);
        }
        public object SendToOutbox(string SBD)
        {
            string result = Post("/outbox", SBD);
            return DeserializeResponse(result);
        }

        private object DeserializeResponse(string response, bool CanBeEmpty = false)
        {
            // Without CanBeEmpty a null or empty body throws; with it, String.Empty is returned
            // before any parsing.
            if (!CanBeEmpty && String.IsNullOrEmpty(response))
            {
                throw new Exception("Response is null or empty");
            }
            else if (CanBeEmpty && String.IsNullOrEmpty(response))
            {
                return String.Empty;
            }
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(response);
            }
            catch (XmlException ex)
            {
                throw new Exception("Failed to parse XML response: " + ex.Message, ex);
            }

            if (doc.DocumentElement == null)
            {
                throw new Exception("Unexpected response from Oxalis: " + response);
            }

            // Root names are compared exactly: a <messageResponse> root becomes a MessageResponse,
            // while <MessageResponse> falls to the default and throws with the whole body in the
            // message.
            switch (doc.DocumentElement.Name)
            {
                case "errorResponse":
                    return NS_Utility.DeserializeXml<GarlaVia.Object_Classes.ErrorResponse>(response);
                case "validationResult":
                    return NS_Utility.DeserializeXml<GarlaVia.Object_Classes.validationResult>(response);
                case "messageResponse":
                    return NS_Utility.DeserializeXml<GarlaVia.Object_Classes.MessageResponse>(response);
                case "listMessageResponse":
                    return NS_Utility.DeserializeXml<GarlaVia.Object_Classes.listMessageResponse>(response);
                case "messageLogResponse":
                    return NS_Utility.DeserializeXml<GarlaVia.Object_Classes.MessageLogResponse>(response);
                default:
                    throw new Exception("Unexpected response from Oxalis: " + response);
            }
        }

        /// <summary>
        /// Returns any of the five reply types unchanged, error replies included, and throws for
        /// anything else, such as the String.Empty GetStatus may return.
        /// </summary>
        public object HandleResponse(object result)
        {
            return result switch
            {
                GarlaVia.Object_Classes.ErrorResponse errorResponse => errorResponse,
                GarlaVia.Object_Classes.validationResult validationResult => validationResult,
                GarlaVia.Object_Classes.MessageResponse messageResponse => messageResponse,
                GarlaVia.Object_Classes.MessageLogResponse messageLogResponse => messageLogResponse,
                GarlaVia.Object_Classes.listMessageResponse listResponse => listResponse,
                _ => throw new Exception("Unexpected response type.")
            };
        }

    }
}
