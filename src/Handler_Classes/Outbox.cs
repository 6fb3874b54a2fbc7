/*
 * Sends and reads outgoing messages through the inherited OxalisClient calls, always with
 * BoxType.Outbox, and narrows each untyped reply to the type the caller expects. Any failure is
 * rethrown as a plain Exception with a prefixed message. Send builds the message text from a
 * Transaction with SBDHandler before posting it. getOutboxElement can instead read a stored copy
 * through the MySQLHandler, which only the constructors taking one assign.
 */
using GarlaVia.Object_Classes;
using System.Data.SqlTypes;
using System.Xml;

namespace GarlaVia.Handler_Classes
{
    public class Outbox : OxalisClient
    {
        /// <summary>
        /// Stays null unless a constructor taking a MySQLHandler was used; only the bypass path of
        /// getOutboxElement reads it.
        /// </summary>
        private MySQLHandler _mysqlDB;

        public Outbox(string basicAuthUsername, string basicAuthPassword, string baseUrl) : base(basicAuthUsername, basicAuthPassword, baseUrl)
        {
        }

        public Outbox(string basicAuthUsername, string basicAuthPassword, string baseUrl, MySQLHandler mySqlHandler) : base(basicAuthUsername, basicAuthPassword, baseUrl)
        {
            this._mysqlDB = mySqlHandler;
        }

        /// <summary>
        /// No database handler is set here, so a bypass read in getOutboxElement fails on the null
        /// handler and surfaces as that method's wrapped exception.
        /// </summary>
        public Outbox(OxalisInfo loginInfo) : base(loginInfo.OxalisUsername, loginInfo.OxalisPassword, loginInfo.OxalisURL)
        {
            
        }
        public Outbox(OxalisInfo loginInfo, MySQLHandler mySqlHandler) : base(loginInfo.OxalisUsername, loginInfo.OxalisPassword, loginInfo.OxalisURL)
        {
            this._mysqlDB = mySqlHandler;
        }

        public MessageLogResponse getOutboxDocLog(string UUID)
        {
            Logger.Info(UUID);
            try
            {
                object result = GetDocumentLog(UUID, BoxType.Outbox);
                // HandleResponse passes an ErrorResponse or validationResult through unchanged, so
                // it reaches this cast, fails with InvalidCastException and is rewrapped by the
                // catch below.
                return (MessageLogResponse)HandleResponse(result);

            }
            catch (Exception ex)
            {
                throw new Exception("Result could not be extracted: " + ex.Message);
            }
        }
        public listMessageResponse getOutbox()
        {
            Logger.Info("");
            try
            {
                object result = Getbox(BoxType.Outbox);
                object responseData = HandleResponse(result);
                // An ErrorResponse survives HandleResponse but fails this test, so it ends in the
                // exception below instead of being returned.
                if (responseData is listMessageResponse listResponse)
                {
                    return listResponse;
                }
                throw new Exception("Unexpected response type. Expected listMessageResponse.");
            }
            catch (Exception ex)
            {
                // Every failure, including the one thrown just above, is rewrapped here, keeping
                // only the inner message text.
                throw new Exception("Result could not be extracted: " + ex.Message);
            }
        }

        public StandardBusinessDocument getOutboxElement(string uuid, bool bypassAPI)
        {
            Logger.Info($"{uuid}");
            XmlDocument doc = new XmlDocument();
            try
            {
                
                // The database path reads the outgoing copy and does not touch the access point at
                // all.
                if (bypassAPI)
                {
                    return _mysqlDB.GetSpecificSBDasXmlDocumentFromMysql(uuid, "OUT");
                }
                
                // GetElement returns the raw reply text, which is parsed here and mapped by
                // SBDHandler.LoadDocument, skipping the reply-type dispatch used by the other
                // calls.
                doc.LoadXml(GetElement(uuid, BoxType.Outbox));
                return SBDHandler.LoadDocument(doc);
            }
            catch (Exception ex)
            {
                throw new Exception("Fejl i public StandardBusinessDocument GetSpecificSBDasObject(string p_MessageUuid): " + ex.Message + " " + ex.StackTrace);
            }
        }

        public MessageResponse Send(Transaction input)
        {
            Logger.Info($"Sending document with id: {input.DocumentInfo.DocumentId}");
            SBDHandler sbdHandler = new SBDHandler(input);
            // The SBD string is built before the try, so a failure while creating it propagates
            // without the prefix.
            string SBD = sbdHandler.CreateSBDAsString();
            try
            {

                object result = SendToOutbox(SBD);

                try
                {
                    // Only a MessageResponse counts as success; error and validation replies are
                    // formatted into readable text by NS_Utility and thrown.
                    if (result is MessageResponse response)
                    {
                        return response;
                    }
                    else if (result is ErrorResponse errorResponse)
                    {
                        throw new Exception(NS_Utility.PrettyErrorResponse(errorResponse));
                    }
                    else if (result is validationResult validationResult)
                    {
                        throw new Exception(NS_Utility.PrettyValidationResponse(validationResult));
                    }
                    else
                    {
                        throw new Exception("Unexpected response type.");
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Error sending to outbox: " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error sending to outbox: " + ex.Message);
            }
        }
    }
}
