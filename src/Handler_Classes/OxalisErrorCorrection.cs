/*
 * Turns messages held in a MySQL store into error entries. Both constructors create one
 * MySQLHandler and pass that same instance to an Inbox, so SBD lookups and direct queries share
 * one handler. getMsgUUIDs compares the uuids stored for a user and status against the caller's
 * known list. It returns records for the new uuids and the uuids that are no longer stored.
 * GetDocument turns each record into an OxalisErrorLogEntry, taking the presumed id from the
 * payload through GetublElementId and its fallback GetSwiftGrpId. GetSpecificFailedDocuments reads
 * inbound stacktraces and sets those messages back to RECEIVED.
 */
using MySql.Data;
using MySql.Data.MySqlClient;
using GarlaVia.Object_Classes;
using System.Threading.Channels;
using MySqlX.XDevAPI.Common;
using System.Xml.Linq;
using System.ComponentModel.DataAnnotations;
using System.Data;
using Microsoft.EntityFrameworkCore;
using System.Reflection.PortableExecutable;
using System.Text;
using static System.Net.Mime.MediaTypeNames;



namespace GarlaVia.Handler_Classes
{
    public class OxalisErrorCorrection
    {
        Inbox inbox { get; set; }
        MySQLHandler _mySQLDB { get; set; }

        private string ErrorMessageConnectionRefused = "dk.erst.oxalis.as4.handlers.OutboundException: Error while transmitting request\r\n\tat dk.erst.oxalis.as4.util.OxalisDocumentSender.send(OxalisDocumentSender.java:208)\r\n\tat dk.erst.oxalis.as4.handlers.SendSbdHandler.handle(SendSbdHandler.java:82)\r\n\tat dk.erst.oxalis.as4.async.AsyncProcessingRunnable.sendMessageLevelResponse(AsyncProcessingRunnable.java:201)\r\n\tat dk.erst.oxalis.as4.async.AsyncProcessingRunnable.processMessage(AsyncProcessingRunnable.java:163)\r\n\tat dk.erst.oxalis.as4.util.TxUtil.doInTxThrows(TxUtil.java:49)\r\n\tat dk.erst.oxalis.as4.async.AsyncProcessingRunnable.run(AsyncProcessingRunnable.java:90)\r\n\tat java.util.concurrent.ThreadPoolExecutor.runWorker(ThreadPoolExecutor.java:1149)\r\n\tat java.util.concurrent.ThreadPoolExecutor$Worker.run(ThreadPoolExecutor.java:624)\r\n\tat java.lang.Thread.run(Thread.java:750)\r\nCaused by: network.oxalis.as4.lang.OxalisAs4TransmissionException: Failed to send message\r\n\tat network.oxalis.as4.outbound.As4MessageSender.invoke(As4MessageSender.java:108)\r\n\tat network.oxalis.as4.outbound.As4MessageSender.send(As4MessageSender.java:89)\r\n\tat network.oxalis.as4.outbound.As4MessageSenderFacade.send(As4MessageSenderFacade.java:20)\r\n\tat network.oxalis.api.outbound.MessageSender.send(MessageSender.java:59)\r\n\tat network.oxalis.outbound.transmission.DefaultTransmitter.perform(DefaultTransmitter.java:149)\r\n\tat network.oxalis.outbound.transmission.DefaultTransmitter.transmit(DefaultTransmitter.java:106)\r\n\tat dk.erst.oxalis.as4.util.OxalisDocumentSender.send(OxalisDocumentSender.java:167)\r\n\t... 8 more\r\nCaused by: javax.xml.ws.soap.SOAPFaultException: Connection refused: connect\r\n\tat org.apache.cxf.jaxws.DispatchImpl.mapException(DispatchImpl.java:285)\r\n\tat org.apache.cxf.jaxws.DispatchImpl.invoke(DispatchImpl.java:330)\r\n\tat org.apache.cxf.jaxws.DispatchImpl.invoke(DispatchImpl.java:241)\r\n\tat network.oxalis.as4.outbound.As4MessageSender.invoke(As4MessageSender.java:105)\r\n\t... 14 more\r\nCaused by: org.apache.cxf.binding.soap.SoapFault: Connection refused: connect\r\n\tat org.apache.cxf.binding.soap.saaj.SAAJOutInterceptor$SAAJOutEndingInterceptor.handleMessage(SAAJOutInterceptor.java:221)\r\n\tat org.apache.cxf.binding.soap.saaj.SAAJOutInterceptor$SAAJOutEndingInterceptor.handleMessage(SAAJOutInterceptor.java:174)\r\n\tat org.apache.cxf.phase.PhaseInterceptorChain.doIntercept(PhaseInterceptorChain.java:307)\r\n\tat org.apache.cxf.endpoint.ClientImpl.doInvoke(ClientImpl.java:528)\r\n\tat org.apache.cxf.endpoint.ClientImpl.invoke(ClientImpl.java:439)\r\n\tat org.apache.cxf.endpoint.ClientImpl.invoke(ClientImpl.java:354)\r\n\tat org.apache.cxf.endpoint.ClientImpl.invoke(ClientImpl.java:312)\r\n\tat org.apache.cxf.endpoint.ClientImpl.invokeWrapped(ClientImpl.java:347)\r\n\tat org.apache.cxf.jaxws.DispatchImpl.invoke(DispatchImpl.java:322)\r\n\t... 16 more\r\nCaused by: com.ctc.wstx.exc.WstxIOException: Connection refused: connect\r\n\tat com.ctc.wstx.sw.BaseStreamWriter.writeCharacters(BaseStreamWriter.java:469)\r\n\tat org.apache.cxf.staxutils.StaxUtils.copy(StaxUtils.java:759)\r\n\tat org.apache.cxf.staxutils.StaxUtils.copy(StaxUtils.java:707)\r\n\tat org.apache.cxf.binding.soap.saaj.SAAJOutInterceptor$SAAJOutEndingInterceptor.handleMessage(SAAJOutInterceptor.java:214)\r\n\t... 24 more\r\nCaused by: java.net.ConnectException: Connection refused: connect\r\n\tat java.net.DualStackPlainSocketImpl.connect0(Native Method)\r\n\tat java.net.DualStackPlainSocketImpl.socketConnect(DualStackPlainSocketImpl.java:79)\r\n\tat java.net.AbstractPlainSocketImpl.doConnect(AbstractPlainSocketImpl.java:350)\r\n\tat java.net.AbstractPlainSocketImpl.connectToAddress(AbstractPlainSocketImpl.java:206)\r\n\tat java.net.AbstractPlainSocketImpl.connect(AbstractPlainSocketImpl.java:188)\r\n\tat java.net.PlainSocketImpl.connect(PlainSocketImpl.java:172)\r\n\tat java.net.SocksSocketImpl.connect(SocksSocketImpl.java:392)\r\n\tat java.net.Socket.connect(Socket.java:607)\r\n\tat sun.net.NetworkClient.doConnect(NetworkClient.java:175)\r\n\tat sun.net.www.http.HttpClient.openServer(HttpClient.java:463)\r\n\tat sun.net.www.http.HttpClient.openServer(HttpClient.java:558)\r\n\tat sun.net.www.protocol.https.HttpsClient.<init>(HttpsClient.java:264)\r\n\tat sun.net.www.protocol.https.HttpsClient.New(HttpsClient.java:367)\r\n\tat sun.net.www.protocol.https.AbstractDelegateHttpsURLConnection.getNewHttpClient(AbstractDelegateHttpsURLConnection.java:203)\r\n\tat sun.net.www.protocol.http.HttpURLConnection.plainConnect0(HttpURLConnection.java:1207)\r\n\tat sun.net.www.protocol.http.HttpURLConnection.plainConnect(HttpURLConnection.java:1056)\r\n\tat sun.net.www.protocol.https.AbstractDelegateHttpsURLConnection.connect(AbstractDelegateHttpsURLConnection.java:189)\r\n\tat sun.net.www.protocol.http.HttpURLConnection.getOutputStream0(HttpURLConnection.java:1342)\r\n\tat sun.net.www.protocol.http.HttpURLConnection.getOutputStream(HttpURLConnection.java:1317)\r\n\tat sun.net.www.protocol.https.HttpsURLConnectionImpl.getOutputStream(HttpsURLConnectionImpl.java:264)\r\n\tat org.apache.cxf.transport.http.URLConnectionHTTPConduit$URLConnectionWrappedOutputStream.setupWrappedStream(URLConnectionHTTPConduit.java:274)\r\n\tat org.apache.cxf.transport.http.HTTPConduit$WrappedOutputStream.handleHeadersTrustCaching(HTTPConduit.java:1361)\r\n\tat org.apache.cxf.transport.http.HTTPConduit$WrappedOutputStream.onFirstWrite(HTTPConduit.java:1322)\r\n\tat org.apache.cxf.transport.http.URLConnectionHTTPConduit$URLConnectionWrappedOutputStream.onFirstWrite(URLConnectionHTTPConduit.java:307)\r\n\tat org.apache.cxf.io.AbstractWrappedOutputStream.write(AbstractWrappedOutputStream.java:47)\r\n\tat org.apache.cxf.io.AbstractThresholdOutputStream.unBuffer(AbstractThresholdOutputStream.java:89)\r\n\tat org.apache.cxf.io.AbstractThresholdOutputStream.write(AbstractThresholdOutputStream.java:63)\r\n\tat org.apache.cxf.io.CacheAndWriteOutputStream.write(CacheAndWriteOutputStream.java:81)\r\n\tat org.apache.cxf.io.AbstractWrappedOutputStream.write(AbstractWrappedOutputStream.java:51)\r\n\tat com.ctc.wstx.io.UTF8Writer.write(UTF8Writer.java:143)\r\n\tat com.ctc.wstx.sw.BufferingXmlWriter.writeRaw(BufferingXmlWriter.java:286)\r\n\tat com.ctc.wstx.sw.BufferingXmlWriter.writeCharacters(BufferingXmlWriter.java:600)\r\n\tat com.ctc.wstx.sw.BaseStreamWriter.writeCharacters(BaseStreamWriter.java:467)\r\n\t... 27 more\r\n";
       
        /// <summary>
        /// _mySQLDB must be created first because the Inbox constructor takes it. Both fields then
        /// refer to the same handler.
        /// </summary>
        public OxalisErrorCorrection(string OxalisUsername, string OxalisPassword, string OxalisUrl, string mySqlUser, string mySqlpsw, string mySqlServer, string mySqlDB ,Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            _mySQLDB = new MySQLHandler(mySqlServer, mySqlDB, mySqlUser, mySqlpsw, configuration);
            inbox = new Inbox(_mySQLDB,OxalisUrl, OxalisUsername, OxalisPassword);
        }

        /// <summary>
        /// Same wiring as the other constructor, but with the connection details supplied as info
        /// objects.
        /// </summary>
        public OxalisErrorCorrection(OxalisInfo oxalisInfo, MySQLDBInfo mySQLInfo, Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            _mySQLDB = new MySQLHandler(mySQLInfo, configuration);
            inbox = new Inbox(oxalisInfo, _mySQLDB);
        }

        /// <summary>
        /// For each message, the inbound stacktrace is read before the status is changed to
        /// RECEIVED. Any failure stops the loop and is rethrown with a prefix. Messages already
        /// handled keep their new status, and the partial list is discarded.
        /// </summary>
        public List<OxalisErrorEntry> GetSpecificFailedDocuments(List<MessageInfo> messages)
        {
            var errorlist = new List<OxalisErrorEntry>();
            try
            {
                foreach (MessageInfo message in messages)
                {
                    string errorMessage = _mySQLDB.GetStacktraceByMessageUUID(message.UUID, "IN");
                    _mySQLDB.UpdateStatus(message.UUID, "RECEIVED", "IN");
                    var errorEntry = new OxalisErrorEntry
                    {
                        messageUuid = message.UUID,
                        errorMsg = errorMessage
                    };

                    // The non-short-circuit | evaluates both comparisons, which does no harm
                    // because == on strings accepts null. A null or empty trace becomes No
                    // stacktrace.
                    if (errorEntry.errorMsg == null | errorEntry.errorMsg == "") errorEntry.errorMsg = "No stacktrace";

                    errorlist.Add(errorEntry);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("An error occurred GetSpecificFailedDocuments : " + ex.Message);
            }
            return errorlist;
        }

        /// <summary>
        /// Keeps every char for which char.IsDigit is false, which also drops non-ASCII decimal
        /// digits; AB12c3 becomes ABc. A null input throws on ToCharArray, and an empty input
        /// returns empty.
        /// </summary>
        public static string removeAllDigit(string str)
        {
            char[] ch = str.ToCharArray();
            string withoutDigits = "";
            for (int i = 0; i < ch.Length; i++)
            {
                if (!Char.IsDigit(ch[i]))
                    withoutDigits = withoutDigits + ch[i];
            }
            return withoutDigits;
        }



        /// <summary>
        /// Computes a two-way difference between the uuids stored for the user and status and the
        /// caller's existingMessageuuids. For example, stored {a, b, c} and existing {b, d} return
        /// records for a and c, with d to delete. A uuid stored twice is fetched and added twice.
        /// </summary>
        public Tuple<List<GarlaVia.Object_Classes.listMessageResponseMessages>, List<string>> getMsgUUIDs(string oxalisUsername, string Status, List<string> existingMessageuuids)
        {
            var response = new List<GarlaVia.Object_Classes.listMessageResponseMessages>();
            List<String> messageUuidsToDelete = new List<String>();
            // Get the MessageUuids that are currently in our Database.
            List<string> documentids = _mySQLDB.GetDocumentsUUIDS(oxalisUsername, Status);
            try
            {
                foreach (string documentnumber in documentids)
                {
                    if (!existingMessageuuids.Contains(documentnumber))
                    {
                        GarlaVia.Object_Classes.listMessageResponseMessages message = _mySQLDB.getListMessageResponseMessageFromMysql(documentnumber);
                        // A uuid with no MySQL record is skipped without failing the batch.
                        if (message != null)
                        {
                            response.Add(message);
                        }
                    }
                }

                foreach (string docUuid in existingMessageuuids)
                {
                    if (!documentids.Contains(docUuid))
                    {
                        messageUuidsToDelete.Add(docUuid);
                    }
                }
            }
            catch (Exception e) { throw new Exception($"Could not get processed documents: {e.Message}"); }

            return Tuple.Create(response, messageUuidsToDelete);
        }

        /// <summary>
        /// Builds one log entry from the message metadata, the SBD (fetched through the Inbox, or
        /// for an outbound message its outgoing copy in MySQL), and the stacktrace held in MySQL
        /// for the message's direction. Direction is 1 for "OUT" in any letter case, otherwise 0.
        /// </summary>
        public OxalisErrorLogEntry GetDocument(string status, GarlaVia.Object_Classes.listMessageResponseMessages message)
        {
            OxalisErrorLogEntry oxalisError;
            try
            {
                // A null direction throws here and surfaces through the GetDocuments wrapper.
                // Mixed case such as Out counts as outbound.
                var direction = message.direction.Equals("OUT", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                var directionName = direction == 1 ? "OUT" : "IN";
                GarlaVia.Object_Classes.StandardBusinessDocument sbd = direction == 1 ? _mySQLDB.GetSpecificSBDasXmlDocumentFromMysql(message.messageUuid, "OUT") : inbox.GetSpecificSBDasObject(message.messageUuid, true); // We want both the SBDH and the payload.

                if (sbd == null)
                {
                    throw new Exception("Could not get SBD for message: " + message.messageUuid);
                }

                var documentType = "";
                var payload = sbd.payload;
                // An empty payload is replaced by placeholder XML and leaves documentType empty. A
                // null payload skips this branch, fails in XDocument.Parse and falls back to
                // message.documentTypeId.
                if (payload == "")
                {
                    payload = $"<payload> No document. </payload>";
                }
                else
                {
                    try
                    {
                        XDocument doc = XDocument.Parse(payload);
                        // Uses the root's local name without its namespace; an Invoice root gives
                        // Invoice.
                        documentType = doc.Root.Name.LocalName;
                    }
                    catch 
                    {
                        // Reached only when the payload is not well-formed XML, in which case the
                        // message's own documentTypeId is used.
                        if (String.IsNullOrEmpty(documentType))
                        {
                            documentType = message.documentTypeId;
                        }
                    }
                    
                    
                }
                // The SBD object loses its payload here, but the original text is kept in the
                // local payload, which feeds XmlPayload and PresumedId.
                sbd.payload = $"<payload> Placeholder </payload>";

                // Only the header is serialized, so the placeholder does not reach XmlSBDH. Below,
                // Receiver and Sender keep the text after the first :: up to any next ::, so
                // scheme::0088:12345 gives 0088:12345. A value without :: becomes Unknown Receiver
                // or Unknown Sender. A present stacktrace is queried twice and stored as UTF-8
                // bytes.
                string SBDH = NS_Utility.SerializeToXmlString(sbd.SBDH, "");
                // Set the entry for the page
                oxalisError = new OxalisErrorLogEntry
                {
                    Receiver = message.receiver != null && message.receiver.Split(new string[] { "::" }, StringSplitOptions.None).Length > 1 ? message.receiver.Split(new string[] { "::" }, StringSplitOptions.None)[1] : "Unknown Receiver",
                    Sender = message.sender != null && message.sender.Split(new string[] { "::" }, StringSplitOptions.None).Length > 1 ? message.sender.Split(new string[] { "::" }, StringSplitOptions.None)[1] : "Unknown Sender",
                    Direction = direction,
                    MessageID = message.messageUuid ?? "Unknown MessageID",
                    Stacktrace = _mySQLDB != null && !string.IsNullOrEmpty(_mySQLDB.GetStacktraceByMessageUUID(message.messageUuid, directionName)) ? Encoding.UTF8.GetBytes(_mySQLDB.GetStacktraceByMessageUUID(message.messageUuid, directionName)) : Encoding.UTF8.GetBytes("No Stacktrace"),
                    XmlSBDH = !string.IsNullOrEmpty(SBDH) ? Encoding.UTF8.GetBytes(SBDH) : Encoding.UTF8.GetBytes("No Document"),
                    XmlPayload = !string.IsNullOrEmpty(payload) ? Encoding.UTF8.GetBytes(payload) : Encoding.UTF8.GetBytes("No Document"),
                    DocumentStatus = message.status ?? "Unknown Status",
                    DocumentType = documentType ?? "Unknown DocumentType",
                    Date = message.received,
                    PresumedId = GetublElementId(payload) ?? "Unknown PresumedId",
                };

            }
            catch (Exception ex)
            {
                // Every failure, including a missing SBD, is rewrapped with this prefix, and only
                // the inner message is kept.
                throw new Exception("An error occurred GetDocuments : " + ex.Message);
            }
            return oxalisError;
        }

        /// <summary>
        /// Returns the text of the first cbc:ID in document order at any depth, so a nested ID that
        /// comes before the document's own ID would be picked. If there is none, it delegates to
        /// GetSwiftGrpId. Errors come back as text starting with Error processing payload: instead
        /// of being thrown, so that text can become a PresumedId.
        /// </summary>
        public static string GetublElementId(string payload)
        {
            try
            {
                XDocument doc = XDocument.Parse(payload);

                // Define the namespace used in the XML
                XNamespace nsNamespace = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";

                // Search for the element using the specified namespace
                var element = doc.Descendants(nsNamespace + "ID").FirstOrDefault();

                if (element == null) 
                {
                    return GetSwiftGrpId(payload);
                }
                return element.Value;
            }
            catch (Exception ex)
            {
                return "Error processing payload: " + ex.Message;
            }
        }

        /// <summary>
        /// Tries GrpId in the swift namespace first, then RefToMessageId in the ebms namespace.
        /// When neither exists, reading element.Value on null throws, and the catch returns the
        /// error text. The placeholder GetDocument uses for empty payloads takes this path.
        /// </summary>
        public static string GetSwiftGrpId(string payload)
        {
            try
            {
                XDocument doc = XDocument.Parse(payload);

                // Define the namespace used in the XML
                XNamespace nsNamespace = "http://rep.oio.dk/oes.dk/nemkonto.swift/xml/schemas/2006/05/01/";

                // Search for the element using the specified namespace
                var element = doc.Descendants(nsNamespace + "GrpId").FirstOrDefault();

                if (element != null)
                {
                    return element.Value;
                }

                nsNamespace = "http://rep.oio.dk/oes.dk/nemkonto.ebms/xml/schemas/2006/05/01/";

                element = doc.Descendants(nsNamespace + "RefToMessageId").FirstOrDefault();

                return element.Value;
            }
            catch (Exception ex)
            {
                return "Error processing payload: " + ex.Message;
            }
        }
    }

    /// <summary>
    /// Pairs a message uuid with its inbound stacktrace, or with No stacktrace, as built by
    /// GetSpecificFailedDocuments.
    /// </summary>
    public class OxalisErrorEntry
    {
        public string messageUuid { get; set; }
        public string? errorMsg { get; set; }
    }

    /// <summary>
    /// One error-log row built by GetDocument. Missing source values become fallbacks such as
    /// Unknown Sender, and GetDocument leaves EntryNo at 0.
    /// </summary>
    public class OxalisErrorLogEntry
    {
        public int EntryNo { get; set; }
        public string Receiver { get; set; }
        public string Sender { get; set; }
        /// <summary>
        /// 1 for outbound, 0 for inbound.
        /// </summary>
        public int Direction { get; set; }
        public string MessageID { get; set; }
        public string DocumentStatus { get; set; }
        /// <summary>
        /// Stacktrace, XmlSBDH and XmlPayload hold UTF-8 encoded text.
        /// </summary>
        public byte[] Stacktrace { get; set; }
        public byte[] XmlSBDH { get; set; }
        public byte[] XmlPayload { get; set; }
        public string DocumentType { get; set; }
        public DateTime Date { get; set; }

        /// <summary>
        /// The id extracted from the payload, or an Error processing payload: message when
        /// extraction failed.
        /// </summary>
        public string PresumedId { get; set; }
    }
}
