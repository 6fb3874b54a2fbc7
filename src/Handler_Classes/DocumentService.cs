/*
 * Static entry points that move documents between a MySQL message store (through MySQLHandler), a
 * LoggingDB audit store and an NS database (through NavisionDBHandler), and turn each outcome into
 * an APIResponse or a subtype. Outbound sending logs the payload to LoggingDB first, sends it
 * through Outbox, then writes an exchange row to the NS database. Outbox polling compares each
 * stored status with the MySQL status and mirrors any change. Inbox polling reads RECEIVED
 * messages, saves each through SavePayloadToNS and marks it CREATED. Failures are mostly reported
 * as Status "ERROR" with the exception text, but SavePayloadToNS throws, which stops its caller's
 * loop.
 */
using System.Xml.Serialization;
using System.Text;
using GarlaVia.Object_Classes;
using System.Text.Json;
using System.Xml;
using Microsoft.IdentityModel.Tokens;
using GarlaVia.Models.OxalisContext;
using GarlaVia.Handler_Classes.DB_EntityFramwork;
using GarlaVia.Enums;

namespace GarlaVia.Handler_Classes
{
    public static class DocumentService
    {
        /// <summary>
        /// Reads a stored document from LoggingDB by message UUID and receiver and returns its text
        /// in Message. The two failure paths give different Status values: "ERROR" when the handler
        /// cannot be built, and a descriptive sentence when the select fails.
        /// </summary>
        public static APIResponse GetDocument(LoggingDBInfo loggingDBInfo, string messageuuid, string Receiver, IConfiguration configuration)
        {
            LoggingDB loggingDBHandler;
            try 
            { 
                // The SSL and multi-subnet flags come from configuration; a missing key reads as
                // false through GetValue<bool>.
                loggingDBHandler = new LoggingDB(loggingDBInfo,configuration.GetValue<bool>("useSSL"), configuration.GetValue<bool>("MultiSubnetFailover"));
            }
            catch(Exception ex) {
                // The receiver and UUID are logged only on this path, so the failed request can
                // still be identified in the log.
                Logger.Info(Receiver +" " + messageuuid);
                Logger.Error("Could not create loggingDBhandler", ex);
                return new APIResponse { Status = "ERROR", Message = ex.Message };
            }
            try
            {
                string document = loggingDBHandler.SelectDocument(messageuuid, Receiver);
                return new APIResponse { Status = "OK", Message = document };
            }
            catch(Exception ex)
            {
                Logger.Error("Could not get document from loggingdb", ex);
                return new APIResponse {Status = "Could not get document from loggingdb",Message = ex.Message};
            }
        }

        /// <summary>
        /// Looks up the outgoing status for one message UUID and wraps it in a
        /// DocumentStatusResponse, which is returned as its APIResponse base type.
        /// </summary>
        public static APIResponse GetDocumentStatus(string messageID, MySQLDBInfo mysqlInfo, IConfiguration configuration)
        {
            try
            {
                //Create a new OxalisHandler
                MySQLHandler OxalisDB = new MySQLHandler(mysqlInfo, configuration);

                //Get outgoing document status
                string status = OxalisDB.GetOutgoingDocumentStatusByMessageUUID(messageID);

                //Sets status to UNSENT if no value was retrieved
                if (status == null || status == "")
                    status = "UNSENT";
                //Construct xml response
                return new DocumentStatusResponse(messageID, "OK", status);
            }
            catch (Exception ex)
            {
                string errMsg = ex.Message;
                // Logging is guarded on its own, so a logger failure adds its text to the returned
                // error instead of hiding the original exception.
                try
                {
                    Logger.Info(ex.Message + ex.StackTrace);
                }
                catch (Exception exx)
                {
                    errMsg += exx.Message;
                }
                return new DocumentStatusResponse(messageID, "ERROR", errMsg);
            }
        }

        /// <summary>
        /// Writes a new status for a message in the MySQL store. The status text is passed through
        /// unchecked here, unlike InboxUpdateStatus, which accepts only four values.
        /// </summary>
        public static APIResponse ChangeDocStatus(MySQLDBInfo mysqlInfo, string messageUUID, string status, IConfiguration configuration, MessageDirection inorout)
        {
            APIResponse _response = new APIResponse();
            
            try
            {
                //Create a new OxalisHandler
                MySQLHandler OxalisDB = new MySQLHandler(mysqlInfo, configuration);
                // Example: MessageDirection.In gives "IN"; any other enum value gives "OUT".
                string direction = "";
                // Any direction other than In is treated as OUT.
                if (inorout == MessageDirection.In)
                    direction = "IN";
                else
                    direction = "OUT";
                OxalisDB.UpdateStatus(messageUUID,status,direction);

                _response.Status = "OK";
                _response.Message = "New dokument status : " + status;
            }
            catch (Exception ex)
            {
                Logger.Info(ex.Message);
                _response.Status = "ERROR";
                _response.Message = ex.Message;
            }

            return _response;
        }

        /// <summary>
        /// Polls the MySQL store for outgoing messages listed in the transaction and mirrors any
        /// status change into LoggingDB and the NS exchange table. A message counts as changed when
        /// its MySQL status differs from the status held in the transaction. Each changed message
        /// goes into DocumentUUIDs and Count. Every processed message's account-message row is
        /// deleted afterwards.
        /// </summary>
        public static DocumentListResponse GetDocumentUpdatesFromOutbox(Transaction transaction, IConfiguration configuration, INSDBContextProvider contextProvider) {

            DocumentListResponse response = new DocumentListResponse();

            response.Status = "OK";

            // An empty selection returns Status "OK" with no handlers created, so no database is
            // touched.
            if (transaction.Utility.Messages.Count < 1)
            {
                response.Message = "No documents selected";
                return response;
            }

            // This runs before the handlers are built, so the statuses compared in the loop are
            // those present after this call.
            NS_Utility.UpdateMessageStatuses(transaction);

            MySQLHandler OxalisDB;
            LoggingDB LoggingDB;
            NavisionDBHandler NSDatabase;
            StandardBusinessDocument sbd = new StandardBusinessDocument();
            // All three handlers are built before any message is processed; if one constructor
            // fails, the method returns early and nothing is written.
            try
            {
                OxalisDB = new MySQLHandler(transaction.DatabaseInfo.MySQLInfo, configuration);
                LoggingDB = new LoggingDB(transaction.DatabaseInfo.LoggingDBInfo,configuration.GetValue<bool>("useSSL"), configuration.GetValue<bool>("MultiSubnetFailover"));
                NSDatabase = new NavisionDBHandler(contextProvider, configuration, transaction.DatabaseInfo.NavisionDBInfo, transaction.DatabaseInfo.CompanyName, configuration.GetValue<bool>("useSSL"), configuration.GetValue<bool>("MultiSubnetFailover"), configuration.GetValue<string>("MultiSubnetNavSqlServer"));
            }
            catch (Exception e)
            {
                response.Status = "ERROR";
                response.Message = e.Message;
                return response;
            }

            try
            {
                foreach (var message in transaction.Utility.Messages)
                {
                    string endStatus = "";
                    // IsNullOrEmpty below is the string extension from
                    // Microsoft.IdentityModel.Tokens, so null and "" are handled the same.
                    string currStatus = OxalisDB.GetOutgoingDocumentStatusByMessageUUID(message.UUID);
                    //If document could not be fetched from database
                    if (currStatus.IsNullOrEmpty())
                    {
                        //Cancel document and sets a generic error message
                        currStatus = "ERROR";
                        // A message missing from the MySQL store is still reported as changed: it
                        // is flagged, marked as an error in LoggingDB and written to the exchange
                        // table with status "ERROR".
                        endStatus = "Document not found in Oxalis";
                        message.FailedToUpdate = true;
                        LoggingDB.UpdateDocumentError(message.UUID, endStatus, true);
                        NSDatabase.InsertIntoExchangeTable("", "", message.UUID, message.UUID, "", endStatus, "1", "", "", "", message.TableID, message.DocNumber, "", "", "", currStatus, DateTime.Now.ToString(), false);
                    }
                    else
                    {
                        // Example: transaction status "UNSENT" and MySQL status "SENT" differ, so
                        // the SBD and stack trace are fetched and the SENT branch writes LoggingDB
                        // and an "OK" exchange row. A change to any other status only updates the
                        // response list.
                        if (currStatus != message.Status)
                        {
                            Logger.Info("Status changed detected from " + message.Status + " to " + currStatus);
                            //Status is changed in response, so update status in response
                            message.FailedToUpdate = true;
                            message.Status = currStatus;
                            // The SBD is loaded only for changed messages; both branches below
                            // read its header for the type and instance identifier.
                            sbd = OxalisDB.GetSpecificSBDasXmlDocumentFromMysql(message.UUID, "OUT");
                            //Check if current status in oxalis is error or ""
                            endStatus = OxalisDB.GetStacktraceByMessageUUID(message.UUID, "OUT");
                            if( message.Status == "ERROR" || message.Status == "") 
                            {
                                Logger.Info($"UpdateDocumentError {message.UUID}: {endStatus} ");
                                LoggingDB.UpdateDocumentError(message.UUID, endStatus, true);
                                NSDatabase.InsertIntoExchangeSBDTable(sbd, sbd.SBDH.DocumentIdentification.InstanceIdentifier, "1", "ERROR", endStatus, message.DocNumber, message.TableID);
                            }
                            if (message.Status == "SENT" )
                            {
                                LoggingDB.UpdateDocumentInLoggingDB(message.UUID, sbd.SBDH.DocumentIdentification.Type, message.UUID);
                                NSDatabase.InsertIntoExchangeSBDTable(sbd, sbd.SBDH.DocumentIdentification.InstanceIdentifier, "1", "OK", endStatus, message.DocNumber, message.TableID);
                            }
                        }
                    }
                        
                    //Add to UUIDnotUpdated 
                    if (message.FailedToUpdate)
                    {
                        // DocumentUUIDs starts null, so the first changed message creates the
                        // list.
                        if (response.DocumentUUIDs != null)
                        {
                            response.DocumentUUIDs.Add(message.UUID);
                        }
                        else
                        {
                            response.DocumentUUIDs = new List<string>
                            {
                                message.UUID
                            };
                        }
                        response.Count += 1;
                    }

                    // The account-message row is deleted for each message that reaches this line,
                    // changed or not, so a later poll will not see it again.
                    OxalisDB.DeleteAccountMessageByUUID(message.UUID);

                } // end foreach

                response.Message = "Operation completed successfully.";
            }
            catch (Exception ex)
            {
                response.Status = "ERROR";
                // An exception stops the loop, so later messages are left unprocessed. Count and
                // DocumentUUIDs keep what was added before the failure.
                string errMsg = ex.Message;

                if (ex.InnerException != null)
                    errMsg += " | InnerException: " + ex.InnerException.Message;


                // Example: a 300-character message with its inner exception is cut to its first
                // 250 characters.
                if (errMsg.Length > 250)
                    response.Message = errMsg.Substring(0, 250);
                else
                    response.Message = errMsg;

                Logger.Info(errMsg);
            }
            finally
            {
                // The handlers are always assigned here, because a failed construction returned
                // before this try; the MySQL handler is not disposed in this block.
                NSDatabase.DisposeEF();
                LoggingDB.DisposeEF();
            }
            return response;
        }

        /// <summary>
        /// Writes one inbound SBD to LoggingDB and the NS tables. It returns true on success and
        /// otherwise throws a wrapped exception; it never returns false. It may replace the SBD's
        /// instance identifier with a new GUID, and it records the original value so the two can be
        /// matched.
        /// </summary>
        public static bool SavePayloadToNS(string companyName, LoggingDB loggingDB, StandardBusinessDocument sbd, bool p_errorMarkedEntry, string errorMsg, NavisionDBHandler navisionDB, bool useSSL) //
        {
            try
            {
                string origInstanceID;
                Guid guid;
                // A valid GUID identifier is kept as-is. Any other identifier is replaced, and a
                // shortened copy of the old one is kept for tracking.
                if (Guid.TryParse(sbd.SBDH.DocumentIdentification.InstanceIdentifier, out guid)){
                    origInstanceID = sbd.SBDH.DocumentIdentification.InstanceIdentifier;
                }
                else
                {
                    origInstanceID = sbd.SBDH.DocumentIdentification.InstanceIdentifier;

                    // Example: a 40-character identifier becomes its first 34 characters plus
                    // "..", 36 characters in all. Shorter identifiers are kept whole.
                    if (origInstanceID.Length > 36)
                        origInstanceID = origInstanceID.Substring(0, 34) + "..";

                    guid = Guid.NewGuid();
                    sbd.SBDH.DocumentIdentification.InstanceIdentifier = guid.ToString();
                }

                Logger.Info(sbd.SBDH.DocumentIdentification.InstanceIdentifier);

                // The context joins "Inbound_", the document type and the part after "##" in the
                // DOCUMENTID scope identifier. First() throws when no such scope exists, and [1]
                // throws when "##" is absent; both reach the catch below.
                string context = "Inbound_" + sbd.SBDH.DocumentIdentification.Type + "_" + sbd.SBDH.BusinessScope.Scope.Where(i => i.Type == "DOCUMENTID").First().InstanceIdentifier.Split("##")[1];


                // Sender and receiver are taken after the first ':'. Example: "a:b" gives "b", and
                // a value without ':' throws.
                loggingDB.InsertIntoLoggingDb(sbd.SBDH.DocumentIdentification.InstanceIdentifier, sbd.SBDH.Sender.Identifier.IdentifierValue.Split(':')[1], sbd.SBDH.Receiver.Identifier.IdentifierValue.Split(':')[1], context, "", errorMsg, p_errorMarkedEntry, sbd.payload);

                // The identifiers differ only when a new GUID was assigned above, so the original
                // tracking row is written only in that case.
                if (origInstanceID != sbd.SBDH.DocumentIdentification.InstanceIdentifier)
                {
                    navisionDB.InsertIntoNSTSOriginalTrackingID(sbd.SBDH.DocumentIdentification.InstanceIdentifier, origInstanceID);
                }


                Logger.Info(sbd.SBDH.DocumentIdentification.InstanceIdentifier);

                if (p_errorMarkedEntry)
                {
                    navisionDB.InsertIntoNSTSErrorMarkedEntries(sbd.SBDH.DocumentIdentification.InstanceIdentifier);
                }

                // The exchange row uses direction "0", status "OK", no document number and table
                // ID 0, and keeps origInstanceID as the reference.
                navisionDB.InsertIntoExchangeSBDTable(sbd, origInstanceID, "0", "OK", "", "", 0);

                Logger.Info(sbd.SBDH.DocumentIdentification.InstanceIdentifier);

            }
            catch (Exception ex)
            {
                // Even when logging fails, an exception is still thrown, so callers always see the
                // save as failed.
                try
                {
                    Logger.Error("Error encounter when saving to NS", ex);
                }
                catch (Exception e)
                {
                    throw new Exception(e.Message);
                }
                throw new Exception("Encountered unexpected error when saving SBD to Navision: " + ex.Message);
            }
            return true;
        }

        /// <summary>
        /// Saves every RECEIVED message for the transaction's user into the NS database. Each saved
        /// message is then marked CREATED in the MySQL store, and its UUID is returned. The
        /// Logger's thread database is set for the whole call and cleared in the finally block.
        /// </summary>
        public static DocumentListResponse GetNewDocumentsFromInbox(Transaction transaction, IConfiguration configuration,INSDBContextProvider contextProvider)
        {
            Logger.SetThreadDatabase(transaction.DatabaseInfo.NavisionDBInfo.Database);
            string responseStatus = "OK";
            MySQLHandler OxalisDB = new MySQLHandler(transaction.DatabaseInfo.MySQLInfo, configuration);


            DocumentListResponse response = new DocumentListResponse();
            string ClassName = "EDeliveryInvokerLegacyNavisionInterface";
            string MethodName = "PGetDocumentsFromInbox";

            // The local function uses transaction, configuration and contextProvider from the
            // enclosing method. It builds its own LoggingDB and NS handlers and disposes them in
            // its finally block.
            void SaveNewInboundToNS(MySQLHandler OxalisDB, DocumentListResponse response, string ClassName, string MethodName, List<OxalisErrorEntry> MsgUuidCorrections, List<string> inboxMessages, bool useSSL, bool multiSubnetFailover, string multiSubnetNavSqlServer)
            {
                Logger.Info("Saving new documents from inbox");

                Inbox Inbox = new Inbox(transaction.OxalisLoginInfo, OxalisDB);
                LoggingDB LoggingDB = new LoggingDB(transaction.DatabaseInfo.LoggingDBInfo, useSSL, multiSubnetFailover);
                NavisionDBHandler NSdb = new NavisionDBHandler(contextProvider,configuration,transaction.DatabaseInfo.NavisionDBInfo,transaction.DatabaseInfo.CompanyName ,useSSL, multiSubnetFailover, multiSubnetNavSqlServer);
                // Count is set to the number of messages to process before any save, so it stays
                // at that value even if a save throws partway through.
                response.Count = inboxMessages.Count;

                try
                {
                    foreach (string messageUUID in inboxMessages)
                    {
                        // A message with a matching correction entry is saved as error-marked,
                        // with that entry's text as the error message.
                        var declarationCorrection = MsgUuidCorrections.FirstOrDefault(obj => obj.messageUuid == messageUUID);
                        string errorMsg = declarationCorrection != null ? declarationCorrection.errorMsg : string.Empty;
                        bool errorMarkedEntry = errorMsg != null && errorMsg != "";
                        StandardBusinessDocument sbd = Inbox.GetSpecificSBDasObject(messageUUID, true);
                        // SavePayloadToNS returns true or throws, so an exception ends the loop
                        // here and reaches the outer catch. Messages already saved keep their
                        // CREATED status.
                        if (SavePayloadToNS(transaction.DatabaseInfo.CompanyName,LoggingDB, sbd, errorMarkedEntry, errorMsg, NSdb, useSSL))
                        {
                            // Marking CREATED after a successful save keeps the message out of
                            // later "RECEIVED" queries, so it is not saved twice.
                            Inbox.UpdateStatus(messageUUID, "CREATED");
                            if (response.DocumentUUIDs != null)
                            {
                                response.DocumentUUIDs.Add(messageUUID);
                            }
                            else
                            {
                                response.DocumentUUIDs = new List<string>
                                {
                                    messageUUID
                                };
                            }
                        }
                    }
                }
                finally
                {
                    NSdb.DisposeEF();
                    LoggingDB.DisposeEF();
                }
            }

            List<string> accountMessages = new List<string>();
            List<OxalisErrorEntry> correctionList = new List<OxalisErrorEntry>();
            try {
                //Create a new ErrorCorrection table, that servers to keep a log of error correction
                OxalisErrorCorrection errorCorrection = new OxalisErrorCorrection(transaction.OxalisLoginInfo, transaction.DatabaseInfo.MySQLInfo, configuration);

                //Fetch document correction when GetDocumentsFromList is used.
                if (transaction.Utility.GetDocumentsFromList == true)
                {
                    Logger.Info("Starting to fetch new documents from inbox by list");
                    // Corrections are fetched only in list mode and only for the UUIDs in
                    // transaction.Utility.Messages. In other modes the list stays empty, and no
                    // message is error-marked.
                    correctionList = errorCorrection.GetSpecificFailedDocuments(transaction.Utility.Messages);
                }
                //Get all new messages 
                accountMessages = OxalisDB.GetDocumentsUUIDS(transaction.OxalisLoginInfo.OxalisUsername, "RECEIVED");
                //Convert AccountMessage to NSInboxEntry
                if (accountMessages.Count > 0 || transaction.Utility.GetDocumentsFromList == true)
                {
                    SaveNewInboundToNS(OxalisDB, response, ClassName, MethodName, correctionList, accountMessages, configuration.GetValue<bool>("useSSL"), configuration.GetValue<bool>("MultiSubnetFailover"), configuration.GetValue<string>("MultiSubnetNavSqlServer"));
                }
                response.Message = "Operation completed successfully.";
            }
            catch (Exception exe)
            {
                responseStatus = "ERROR";
                Logger.Error("Something happened when API tried to use ErrorCorrection", exe);
                // The error text is appended to any existing Message. Status is set only after the
                // finally block, from responseStatus.
                response.Message += NS_Utility.ERRORHandler_ErrorMessage(ClassName,MethodName,"TraceIt", exe.Message + exe.StackTrace);
            }
            finally
            {
                Logger.ClearThreadDatabase();
            }

            response.Status = responseStatus;
            return response;
        }

        /// <summary>
        /// Sets the inbound status of a message, but only to PROCESSED, ERROR, CREATED or RECEIVED.
        /// The comparison is case-sensitive, so "created" is rejected without touching the
        /// database.
        /// </summary>
        public static APIResponse InboxUpdateStatus(string p_MessageUuid, string p_NewStatus, MySQLDBInfo mysqlInfo, IConfiguration configuration)
        {
            APIResponse _response = new APIResponse();

            try
            {
                if(p_NewStatus=="PROCESSED" || p_NewStatus=="ERROR" || p_NewStatus=="CREATED" || p_NewStatus=="RECEIVED")
                {
                    MySQLHandler OxalisDB = new MySQLHandler(mysqlInfo, configuration);
                    OxalisDB.UpdateStatus(p_MessageUuid,p_NewStatus,"IN");

                    _response.Status = "OK";
                    _response.Message = "Updated Documement with status : " + p_NewStatus;
                }
                else
                {
                    _response.Status = "ERROR";
                    _response.Message = "Invalid status : " + p_NewStatus;
                }
            }
            catch (Exception ex)
            {
                _response.Status = "ERROR";
                _response.Message = ex.Message;

                Logger.Error("Error when trying to change status",ex);
            }
            return _response;
        }

        /// <summary>
        /// Returns the error-document count for a user as text in Message. The handler is built
        /// outside the try, so a constructor failure propagates to the caller.
        /// </summary>
        public static APIResponse GetOxalisStatistics(string oxalisUsername, MySQLDBInfo mySQLInfo, IConfiguration configuration)
        {
            APIResponse response = new APIResponse();
            MySQLHandler OxalisDB = new MySQLHandler(mySQLInfo, configuration);

            try
            {
                int errorCount = OxalisDB.GetErrorDocumentsStatistics(oxalisUsername);
                response.Status = "OK";
                response.Message = errorCount.ToString();
            }
            catch (Exception ex)
            {
                response.Status = "ERROR";
                response.Message = ex.Message;
                Logger.Info(NS_Utility.ERRORHandler_BuildErrorMessage("EDeliveryInvoker", "GetDocumentUpdatesFromOutbox", "TraceIt", ex.Message));
            }

            return response;
        }
        /// <summary>
        /// Sends one outbound document on a thread-pool task. The order is: validate the XML,
        /// insert a LoggingDB reference, send through Outbox, mark LoggingDB on error, then write
        /// the NS exchange row. The supplied navisionDB is disposed at the end, so it cannot be
        /// reused afterwards; loggingDB and oxalisDB are not disposed here.
        /// </summary>
        public static async Task<DocumentStatusResponse> SendDocumentAsync(Transaction transaction, IConfiguration configuration, NavisionDBHandler navisionDB, MySQLHandler oxalisDB, LoggingDB loggingDB, Outbox Outbox)
        {
            return await Task.Run(() =>
            {
                Logger.SetThreadDatabase(transaction.DatabaseInfo.NavisionDBInfo.Database);
                DocumentStatusResponse Response = new DocumentStatusResponse();
                XmlDocument XmlPayload = new XmlDocument();

                string errorMsg = "";
                string mainErrorMessage = string.Empty;
                transaction.Status = "OK";

                // Only an empty RefID gets a new GUID; this ID keys the LoggingDB entry until a
                // message UUID exists.
                if (transaction.TrackingInfo.RefID == "")
                {
                    transaction.TrackingInfo.RefID = Guid.NewGuid().ToString();
                }

                try
                {
                    Logger.Info("Start");

                    //Check if valid xml
                    try
                    {
                        // A parse failure marks the transaction ERROR but does not stop the send.
                        // Its text goes only into the LoggingDB insert as errorMsg, not into
                        // mainErrorMessage.
                        XmlPayload.LoadXml(transaction.DocumentInfo.Payload);
                        NS_Utility.GetRootNamespace(XmlPayload, transaction.DocumentInfo);
                    }
                    catch (Exception ex)
                    {
                        transaction.Status = "ERROR";
                        errorMsg = ex.Message;
                    }

                    //Insert into loggingDB

                    try
                    {
                        loggingDB.InsertIntoLoggingDb(transaction.TrackingInfo.RefID, transaction.Sender.EAN, transaction.Receiver.EAN, transaction.DocumentInfo.Type, transaction.TrackingInfo.RefID, errorMsg, false, transaction.DocumentInfo.Payload);
                        transaction.TrackingInfo.LoggingDBStatus = LoggingDBStatus.CreatedReference;
                    }
                    catch (Exception ex)
                    {
                        transaction.TrackingInfo.LoggingDBStatus = LoggingDBStatus.CouldNotUpdateReference;
                        transaction.Status = "ERROR";
                        mainErrorMessage = "Could not insert into LoggingDB : " + ex.Message;
                        if (ex.InnerException != null)
                        {
                            mainErrorMessage += ex.InnerException.Message;
                        }

                        // Rethrowing skips the send entirely. The outer catch then finds
                        // CouldNotUpdateReference and does not try to update LoggingDB.
                        throw new Exception(mainErrorMessage);

                    }

                    try
                    {
                        MessageResponse messageResponse = Outbox.Send(transaction);
                        transaction.TrackingInfo.ID = messageResponse.MessageUuid;
                        transaction.TrackingInfo.Sent = true;
                    }
                    catch (Exception ex)
                    {

                        transaction.Status = "ERROR";
                        // This text is replaced in the finally block by mainErrorMessage unless
                        // the exchange insert fails there.
                        Response.Message += ex.Message;
                        // With no message UUID from the send, the document is treated as unsent.
                        // Otherwise the MySQL status decides: "SENT" means the document went out
                        // even though the call failed.
                        if (transaction.TrackingInfo.ID == string.Empty)
                        {
                            transaction.TrackingInfo.Sent = false;
                            mainErrorMessage = "Afsendelse mislykkedes :" + ex.Message;
                            Logger.Error(mainErrorMessage, null);
                        }
                        else
                        {
                            string messageStatus = oxalisDB.GetOutgoingDocumentStatusByMessageUUID(transaction.TrackingInfo.ID);

                            if (messageStatus == "SENT")
                            {
                                transaction.TrackingInfo.Sent = true;
                                mainErrorMessage = "Afsendelse lykkedes, men invokeren fejlede :" + ex.Message;
                                Logger.Info(mainErrorMessage);
                            }

                            else
                            {
                                transaction.TrackingInfo.Sent = false;
                                mainErrorMessage = "Afsendelse mislykkedes :" + ex.Message;
                                Logger.Info(mainErrorMessage);
                            }
                        }
                    }
                    
                    try
                    {
                        // If Attempt to Send Document failed, set log entry to failed
                        if(transaction.Status == "ERROR")
                        {
                            // The message UUID is preferred as the LoggingDB key, with RefID as
                            // the fallback when no UUID was assigned.
                            loggingDB.UpdateDocumentError(transaction.TrackingInfo.ID.IsNullOrEmpty() ? transaction.TrackingInfo.RefID : transaction.TrackingInfo.ID, mainErrorMessage, true);
                            transaction.TrackingInfo.LoggingDBStatus = LoggingDBStatus.UpdatedReferenceWithError;
                        }
                    }
                    catch (Exception ex)
                    {
                        transaction.Status = "ERROR";
                        transaction.TrackingInfo.LoggingDBStatus = LoggingDBStatus.CouldNotUpdateReferenceWithError;
                        mainErrorMessage += "Failed to update LoggingDb on error: " + ex.Message;
                    }
                } 
                catch (Exception ex)
                {
                    transaction.Status = "ERROR";
                    mainErrorMessage = "something went wrong : " + ex.Message;
                    if (ex.InnerException != null)
                    {
                        mainErrorMessage += ex.InnerException.Message;
                    }
                    
                    try
                    {
                        // LoggingDB is updated only when the reference row is known to exist,
                        // keyed by RefID.
                        if (transaction.TrackingInfo.LoggingDBStatus == LoggingDBStatus.CreatedReference || transaction.TrackingInfo.LoggingDBStatus == LoggingDBStatus.UpdatedReference)
                        {
                            loggingDB.UpdateDocumentError(transaction.TrackingInfo.RefID, mainErrorMessage, true);
                            transaction.TrackingInfo.LoggingDBStatus = LoggingDBStatus.UpdatedReferenceWithError;
                            mainErrorMessage += "Exception. See loggingDB or Invokerlog for Exception message. ";
                        }
                    }
                    catch (Exception e)
                    {
                        transaction.TrackingInfo.LoggingDBStatus = LoggingDBStatus.CouldNotUpdateReferenceWithError;
                        mainErrorMessage = mainErrorMessage + " Failed to update LoggingDb on error: " + e.Message;
                        Logger.Info(" Failed to update LoggingDb on error: ", e.Message);
                    }
                }
                finally
                {
                    try
                    {
                        // The exchange row is written on every path, success or failure, with
                        // whatever error text has built up.
                        navisionDB.InsertIntoExchangeTableOnSend(transaction, mainErrorMessage);

                        Response.Status = transaction.Status;

                        if (Response.Status == "OK")
                        {
                            Response.Message = "Operation completed successfully.";
                        }
                        else if (mainErrorMessage.Length > 1024)
                        {
                            Response.Message = mainErrorMessage.Substring(0, 1024);
                        }
                        else
                        {
                            Response.Message = mainErrorMessage;
                        }
                        Response.MessageUUID = transaction.TrackingInfo.ID.IsNullOrEmpty() ? transaction.TrackingInfo.RefID : transaction.TrackingInfo.ID;
                    }
                    catch (Exception e)
                    {
                        mainErrorMessage = e.Message;
                        Response.Status = "ERROR";
                        Response.Message += mainErrorMessage;
                        if (e.InnerException != null)
                            Response.Message += e.InnerException.Message;
                        Logger.Error("Could not insert into Exchange table :" + mainErrorMessage + (e.InnerException != null ? " - Inner exception:" + e.InnerException.Message : ""), null);
                    }
                    // Disposed outside the inner try, so this runs even when the exchange insert
                    // fails.
                    navisionDB.DisposeEF();
                }

                Logger.Info("End");
                return Response;
            });
        }

        /// <summary>
        /// Syncs the NS log table for one status with the MySQL store. It first removes duplicates,
        /// then removes entries the store reports as resolved, then inserts newly failed documents.
        /// Count is the number of inserted documents, and the DocumentListResponse is returned as
        /// its APIResponse base.
        /// </summary>
        public static APIResponse FillNSTSOxalisStatusTables(Transaction transaction, Status status,IConfiguration configuration,INSDBContextProvider contextProvider)
        {
            Logger.SetThreadDatabase(transaction.DatabaseInfo.NavisionDBInfo.Database);

            Logger.Info("Start");
            // Built before the try, so a constructor failure propagates and the finally block does
            // not run.
            NavisionDBHandler navisionDB = new NavisionDBHandler(contextProvider,configuration,transaction.DatabaseInfo.NavisionDBInfo,transaction.DatabaseInfo.CompanyName,configuration.GetValue<bool>("useSSL"),configuration.GetValue<bool>("MultiSubnetFailover"),configuration.GetValue<string>("MultiSubnetNavSqlServer"));
            DocumentListResponse response = new DocumentListResponse();
            try
            {
                OxalisErrorCorrection errorCorrection = new OxalisErrorCorrection(transaction.OxalisLoginInfo, transaction.DatabaseInfo.MySQLInfo, configuration);

                // Delete duplicates from our log
                navisionDB.DeleteDuplicateEntriesInNSLogTable(status.ToString());

                // Get list with all type of documents that are already in our log.
                List<string> alreadyInDBMsgUuidWithTypes = navisionDB.CheckForEntryinNSLogTable(status.ToString());

                // Get the undocumented messages
                var (newFailedDocumentListMessageResponses, knownDeletedMsgUUIDList) = errorCorrection.getMsgUUIDs(transaction.OxalisLoginInfo.OxalisUsername, status.ToString(), alreadyInDBMsgUuidWithTypes);

                // delete message from our log, which we already know are solved, by the messageUuids from our log  = already known deleted messages
                int count = knownDeletedMsgUUIDList.Count;
                // Progress is logged as total then current. Example: with three deleted UUIDs the
                // lines end "[3/1]", "[3/2]" and "[3/3]".
                int counter = 0;
                foreach (string deletedMessageUuid in knownDeletedMsgUUIDList)
                {
                    counter++;
                    Logger.Info(deletedMessageUuid + "[" + count.ToString() + "/" + counter.ToString() + "]");
                    navisionDB.DeleteEntryINNavisionOxalisHandlerByMessageUUID(deletedMessageUuid, status.ToString());
                }

                // insert into our log table all new failed docs
                count = newFailedDocumentListMessageResponses.Count;
                counter = 0;
                foreach (listMessageResponseMessages message in newFailedDocumentListMessageResponses)
                {
                    counter++;
                    // Get Document from Oxalis DB
                    OxalisErrorLogEntry failedDocument = errorCorrection.GetDocument(status.ToString(), message);
                    navisionDB.SQLHandler_InsertIntoNSTSOxalisLog(failedDocument, status.ToString());
                }
                response.Count = count;
                response.Status = "OK";
                response.Message = "Operation completed successfully.";
                return response;
            }
            catch (Exception e)
            {
                Logger.Error("Something went wrong ", e);
                response.Status = "ERROR";
                response.Message = e.Message;
                return response;
            }
            finally
            {
                // Disposal and the End log run on the success and error returns alike.
                navisionDB.DisposeEF();
                Logger.Info("End");
            }
        }

        /// <summary>
        /// Returns a fixed OK response with "Test"; both arguments are ignored and no database is
        /// touched.
        /// </summary>
        public static APIResponse SendTest(string sender, string Receiver)
        {
            APIResponse response = new APIResponse();
            response.Status = "OK";
            response.Message = "Test";
            return response;
        }

        /// <summary>
        /// Lists the user's account messages from the MySQL store as DocumentStatusResponse items,
        /// with the document type placed in Message. There is no try, so database errors propagate.
        /// </summary>
        public static List<DocumentStatusResponse> GetNewMessages(Transaction transaction, IConfiguration configuration) 
        {
            Logger.Info("Start");
            List<DocumentStatusResponse> list = new List<DocumentStatusResponse>();
            MySQLHandler OxalisDb = new MySQLHandler(transaction.DatabaseInfo.MySQLInfo, configuration);
            List<AccountMessage> newAccountMessages = OxalisDb.GetAccountMessages(transaction.OxalisLoginInfo.OxalisUsername);

            foreach (AccountMessage accountMessage in newAccountMessages)
            {
                DocumentStatusResponse response = new DocumentStatusResponse();
                response.MessageUUID = accountMessage.MessageUUID;
                response.Status = accountMessage.Status;
                response.Message = accountMessage.DocType;
                list.Add(response); 
            }

            Logger.Info("End");
            return list;
        }

        /// <summary>
        /// Returns the log text for one date, or the error text in its place, so callers get a
        /// string either way. The date is parsed with DateTime.TryParse under the current culture.
        /// </summary>
        public static string GetLog(string date, string NavDB = "Collected")
        {
            string Response = "";
            DateTime selectedDate;
            Logger.Info("getting log for " + date);
            try
            {
                if (!DateTime.TryParse(date, out selectedDate))
                {
                    throw new ArgumentException("Invalid date format. Please provide a valid date.");
                }

                Response = Logger.GetLogContent(selectedDate, NavDB);
            }
            catch (Exception ex)
            {
                Response = ex.Message;
                Logger.Error("Error when trying to fetch log", ex);
            }

            // The plain log text or error message is returned.
            return Response;

        }

        /// <summary>
        /// Runs the synchronous inbox method on the thread pool, so its thread-database logging and
        /// error handling apply unchanged.
        /// </summary>
        public static async Task<DocumentListResponse> GetNewDocumentsFromInboxAsync(Transaction transaction, IConfiguration configuration, INSDBContextProvider contextProvider)
        {
            return await Task.Run(() =>
            {
                return GetNewDocumentsFromInbox(transaction, configuration, contextProvider);
            });
        }
    }
}
