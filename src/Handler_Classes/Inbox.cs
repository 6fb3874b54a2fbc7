/*
 * Wraps the base client's inbox operations: listing messages page by page, reading a message's
 * status and log, fetching a message as XML or as a parsed StandardBusinessDocument, and updating
 * its status. Each public method logs its main argument, calls a base-class request, casts the
 * handled response to the expected type and rewraps any failure in a new Exception whose text
 * names the method. When a cast fails, the status and log lookups retry the same response as an
 * ErrorResponse and surface its formatted text. The optional MySQL handler is read only when a
 * parsed document is requested with bypassAPI set.
 */
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using GarlaVia.Object_Classes;

namespace GarlaVia.Handler_Classes
{
    public class Inbox : OxalisClient
    {
        /// <summary>
        /// This is null when the instance is built by a constructor that takes neither a
        /// MySQLHandler nor a MySQLDBInfo; only the bypassAPI path of GetSpecificSBDasObject reads
        /// it.
        /// </summary>
        private MySQLHandler _mysqlDB;

        public Inbox(string baseUrl, string basicAuthUsername, string basicAuthPassword)
            : base(basicAuthUsername, basicAuthPassword, baseUrl)
        {
            
        }

        public Inbox(MySQLHandler mysqlDB, string baseUrl, string basicAuthUsername, string basicAuthPassword)
            : base(basicAuthUsername, basicAuthPassword, baseUrl)
        {
            _mysqlDB = mysqlDB;
        }

        public Inbox(OxalisInfo loginInfo) 
            : base(loginInfo.OxalisUsername, loginInfo.OxalisPassword, loginInfo.OxalisURL)
        {
            
        }
        public Inbox(OxalisInfo loginInfo, MySQLHandler mysqlDB) 
            : base(loginInfo.OxalisUsername, loginInfo.OxalisPassword, loginInfo.OxalisURL)
        {
            _mysqlDB = mysqlDB;

        }

        /// <summary>
        /// This constructor builds its own MySQLHandler from the connection info and configuration.
        /// </summary>
        public Inbox(OxalisInfo loginInfo, MySQLDBInfo mysqlDBInfo, IConfiguration configuration)
            : base(loginInfo.OxalisUsername, loginInfo.OxalisPassword, loginInfo.OxalisURL)
        {
            _mysqlDB = new MySQLHandler(mysqlDBInfo, configuration);
        }

        /// <summary>
        /// Pages are requested from 1 upward because page is pre-incremented. The loop ends at the
        /// first null or empty page, or after page 1001, since the bound is checked after each
        /// request. Example: pages 1 and 2 hold messages and page 3 is empty, so three requests are
        /// made and pages 1 and 2 are joined in order.
        /// </summary>
        public  listMessageResponse GetInboxList(string documentStatus)
        {
            Logger.Info(documentStatus,"GetInboxList");
            listMessageResponse allInboxesMessages = new listMessageResponse();
            int page = 0;

            try
            {
                do
                {
                    object value = GetMessageList(OxalisClient.BoxType.Inbox, documentStatus, ++page);
                    listMessageResponse  partialMessages = (listMessageResponse)this.HandleResponse(value);

                    // If there is no more messages then break the loop
                    if (partialMessages.messages.IsNullOrEmpty()) break;

                    // Add the bunch of messages to the allInboxesMessages Object
                    allInboxesMessages.messages.AddRange(partialMessages.messages);

                } while (page <= 1000);

                return allInboxesMessages;
                
                

            }
            catch (Exception e)
            {
                // Any failure, including a failed cast of a page, is replaced by a new Exception
                // holding only the original message, so the original type and stack trace are
                // lost.
                throw new Exception("Fejl i Inbox.public List<listMessageResponseMessages> GetList(): " + e.Message);
            }
        }


        public MessageModelResponse GetDocStatus(string  messageUuid)
        {
            Logger.Info(messageUuid,"GetDocStatus");
            MessageModelResponse result;

            string resource = "";

            // Exceptions thrown by the inner handlers, including the formatted ErrorResponse text,
            // pass through the outer catch and gain its prefix; resource stays empty, so the
            // message ends with "Resource :".
            try
            {
                object value = GetStatus(messageUuid);
                
                try
                {
                    // When the cast fails, the same response is tried as an ErrorResponse, and its
                    // pretty-printed error is thrown; anything else gives the generic "Cannot
                    // return" message.
                    result = (MessageModelResponse)HandleResponse(value);
                }
                catch (Exception e)
                {
                    string prettyError;
                    try
                    {
                        ErrorResponse error = (ErrorResponse)HandleResponse(value);
                        prettyError = NS_Utility.PrettyErrorResponse(error);
                    }
                    catch
                    {
                        throw new Exception("Cannot return MessageResponse: " + e.Message);
                    }
                    throw new Exception(prettyError);
                }

                return result;
            }
            catch (Exception e)
            {
                throw new Exception("Fejl i Inbox private listMessageResponseMessages GetStatus(string messageUuid): " + e.Message + "Resource :" + resource);
            }
        }

        
        
        /// <summary>
        /// Fetches the raw message text from the inbox and parses it; text that is not well-formed
        /// XML makes LoadXml throw, and that exception is rewrapped together with its stack trace.
        /// </summary>
        public XmlDocument GetSpecificSBDasXmlDocument( string messageUUID)
        {
            Logger.Info(messageUUID,"GetSpecificSBDasXmlDocument");

            var sbdXmlref = new XmlDocument();
            try
            {
                string xmlString = GetElement(messageUUID, OxalisClient.BoxType.Inbox);
                sbdXmlref.LoadXml(xmlString);

                return sbdXmlref;
            }
            catch (Exception e)
            {
                throw new Exception("Fejl i Inbox.public XmlDocument GetSpecific(string p_MessageUuid): " + e.Message + " " + e.StackTrace);
            }
        }

        /// <summary>
        /// With bypassAPI set, the document is read from MySQL with the code "IN" and no request is
        /// made; otherwise it is fetched through the API and split into header and payload by
        /// SBDHandler.LoadDocument.
        /// </summary>
        public StandardBusinessDocument GetSpecificSBDasObject(string messageUUID, bool bypassAPI = false)
        {
            Logger.Info(messageUUID,"GetSpecificSBDasObject");

            try
            {

                if (bypassAPI)
                {
                    // This needs _mysqlDB, so the instance must come from a constructor that
                    // supplies a database handler.
                    return _mysqlDB.GetSpecificSBDasXmlDocumentFromMysql(messageUUID, "IN");
                }

                XmlDocument sbdXml = GetSpecificSBDasXmlDocument(messageUUID);
                return SBDHandler.LoadDocument(sbdXml);


            }
            catch (Exception e)
            {
                throw new Exception("Fejl i public StandardBusinessDocument GetSpecificSBDasObject(string p_MessageUuid): " + e.Message + " " + e.StackTrace);
            }
        }
        
        public MessageLogResponse GetMessageLog( string messageUUID)
        {
            Logger.Info(messageUUID,"GetMessageLog");

            try
            {
                object value = GetDocumentLog(messageUUID, OxalisClient.BoxType.Inbox);

                try
                {
                    return (MessageLogResponse)HandleResponse(value);
                }
                catch (Exception e)
                {
                    // The throw of the formatted ErrorResponse sits inside this try, so it is
                    // caught below and reaches the caller wrapped as "Cannot return
                    // MessageLogResponse: ..."; the exception from the first cast is dropped.
                    try
                    {
                        ErrorResponse error = (ErrorResponse)HandleResponse(value);
                        throw new Exception(NS_Utility.PrettyErrorResponse(error));
                    }
                    catch (Exception e2)
                    {
                        throw new Exception("Cannot return MessageLogResponse: " + e2.Message );
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception("Fejl i Inbox.public XmlDocument GetSpecific(string p_MessageUuid): " + e.Message);
            }
        }
        /// <summary>
        /// Delegates to the base class's UpdateInboxElement and only adds a wrapping message on
        /// failure.
        /// </summary>
        public void UpdateStatus( string messageUUID, string status)
        {
            Logger.Info(messageUUID,"UpdateStatus");

            try
            {
                UpdateInboxElement(messageUUID, status);
            }
            catch (Exception e)
            {
                throw new Exception("public XmlDocument updateStatus(string p_MessageUuid, string p_Status): " + e.Message);
            }
        }

        /// <summary>
        /// Builds the XML body for a status update; useUpperCase only changes the case of the first
        /// letter of both element names. Example: true with status S gives &lt;UpdateStatusRequest
        /// xmlns=...&gt;&lt;MessageStatus&gt;S&lt;/MessageStatus&gt;&lt;/UpdateStatusRequest&gt;,
        /// while false gives updateStatusRequest and messageStatus. The status is inserted as is,
        /// so it must already be valid element text.
        /// </summary>
        public StringBuilder constructUpdateStatusRequestBody(bool useUpperCase, string status)
        {
            Logger.Info(status,"constructUpdateStatusRequestBody");
            StringBuilder postedTextResponse = new StringBuilder();
            string updateStatusRequest = useUpperCase ? "UpdateStatusRequest" : "updateStatusRequest";
            string messageStatus = useUpperCase ? "MessageStatus" : "messageStatus";

            postedTextResponse.Append("<" + updateStatusRequest+" xmlns=\"http://www.erst.dk/oxalis/api\">");
            postedTextResponse.Append("<" + messageStatus+">"+ status + "</" + messageStatus + ">");
            postedTextResponse.Append("</" + updateStatusRequest + ">");

            return postedTextResponse;
        }


        /// <summary>
        /// Follows the same fetch, cast and fallback pattern as GetMessageLog, but the
        /// ErrorResponse text is thrown outside the fallback try, so it reaches the caller
        /// unwrapped; doc stays null if GetDocumentLog itself threw.
        /// </summary>
        private  MessageLogResponse getInboxDocLog(string uuid)
        {
            Logger.Info(uuid,"getInboxDocLog");
            object doc = null;
            try
            {
                doc = GetDocumentLog(uuid, OxalisClient.BoxType.Inbox);

                return (MessageLogResponse)this.HandleResponse(doc);
            }
            catch (Exception e)
            {
                string prettyError;
                try
                {
                    ErrorResponse error = (ErrorResponse)this.HandleResponse(doc);
                    prettyError = NS_Utility.PrettyErrorResponse(error);
                }
                catch
                {
                    throw new Exception("Could not get inbox. Error: " + e.Message);
                }
                throw new Exception(prettyError);
            }

        }

        /// <summary>
        /// Parses the inbox element the same way as GetSpecificSBDasXmlDocument, but the error
        /// message names the UUID.
        /// </summary>
        private  XmlDocument getInboxDoc(string uuid)
        {
            Logger.Info(uuid,"getInboxDoc");
            try
            {
                string doc = GetElement(uuid, BoxType.Inbox);
                XmlDocument xml = new XmlDocument();
                xml.LoadXml(doc);
                return xml;
            }
            catch (Exception e)
            {
                throw new Exception("Could not get inbox element with UUID: " + uuid + " Error: " + e.Message);
            }
        }
    }
}
