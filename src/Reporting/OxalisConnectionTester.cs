/*
 * Runs an end-to-end send check for Oxalis. It loads a test transaction from XML and swaps in
 * database and Oxalis credentials from the credential store and configuration. It then sends the
 * transaction through the outbox and marks the resulting message PROCESSED in both directions.
 * Each of the three stages catches its own exceptions, logs them, emails the configured recipients
 * and returns an ERROR response, so the first failure ends the run.
 */
using GarlaVia.Handler_Classes;
using GarlaVia.Helpers;
using GarlaVia.Logging;
using GarlaVia.Object_Classes;
using GarlaVia.Enums;
using System;
using System.IO;
using System.Xml.Serialization;
using Microsoft.Extensions.Configuration;
using System.Xml;

namespace GarlaVia.Reporting
{
    public class OxalisConnectionTester
    {
        private readonly IConfiguration _configuration;

        public OxalisConnectionTester(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// FileMode.Open requires the file to exist, so a missing file throws, as does XML that
        /// does not match Transaction. The caller's catch turns either case into an input error,
        /// and the stream is disposed once deserialization finishes.
        /// </summary>
        private Transaction DeserializeTransaction(string filePath)
        {
            var serializer = new XmlSerializer(typeof(Transaction));
            using (var fileStream = new FileStream(filePath, FileMode.Open))
            {
                return (Transaction)serializer.Deserialize(fileStream);
            }
        }

        public APIResponse SendTestDocument()
        {
            Transaction receivedTransaction;
            try
            {
                // Falls back to "Reporting/TestFiles" when the key is absent; a relative path
                // resolves against the process's current directory.
                var testFilesLocation = _configuration.GetValue<string>("TestFilesLocation", "Reporting/TestFiles");
                var filePath = Path.Combine(testFilesLocation, "TestTransaction.xml");
                receivedTransaction = DeserializeTransaction(filePath);

                var receivedTransactionMySqlCredentials = CredentialManager.GetCredentials("MysqlCredentials");

                var oxalisCredentials = CredentialManager.GetCredentials("OxalisTestInfo");

                // Only the database name comes from the file; it is read from the old MySQLInfo
                // inside the initializer, before the replacement is assigned. The server comes
                // from configuration and the username and password from the credential store.
                receivedTransaction.DatabaseInfo.MySQLInfo = new MySQLDBInfo()
                {
                    MySQLServer = _configuration["DatabaseServer"],
                    MySQLDatabase = receivedTransaction.DatabaseInfo.MySQLInfo.MySQLDatabase,
                    MySQLUsername = receivedTransactionMySqlCredentials.UserName,
                    MySQLPassword = receivedTransactionMySqlCredentials.Password
                };
                // Same pattern as above: the file supplies only the URL, and the credentials
                // replace whatever the file held.
                receivedTransaction.OxalisLoginInfo = new OxalisInfo()
                {
                    OxalisUsername = oxalisCredentials.UserName,
                    OxalisPassword = oxalisCredentials.Password,
                    OxalisURL = receivedTransaction.OxalisLoginInfo.OxalisURL,
                };

                // Parsing the payload here means a malformed payload is reported as an input error
                // before any handler or outbox is built.
                XmlDocument xmlDoc = new();
                xmlDoc.LoadXml(receivedTransaction.DocumentInfo.Payload);
                NS_Utility.GetRootNamespace(xmlDoc, receivedTransaction.DocumentInfo);
            }
            catch (Exception ex)
            {
                var errorResponse = new APIResponse()
                {
                    Status = "ERROR",
                    Message = $"Error in input parameters: {ex.Message}"
                };
                Logger.Error("Could not deserialize test transaction",ex);
                SendEmail(errorResponse.Message);
                return errorResponse;
            }

            // These are declared outside the try so the send stage can use them; the catch always
            // returns, so they are assigned whenever execution continues.
            MySQLHandler mySQLHandler;
            Outbox outbox;
            try
            {
                mySQLHandler = new MySQLHandler(receivedTransaction.DatabaseInfo.MySQLInfo, _configuration);
                outbox = new Outbox(receivedTransaction.OxalisLoginInfo);
            }
            catch (Exception ex)
            {
                var errorResponse = new APIResponse()
                {
                    Status = "ERROR",
                    Message = $"Error in input parameters: {ex.Message}"
                };
                Logger.Error("Could not create DB handlers", ex);
                SendEmail(errorResponse.Message);
                return errorResponse;
            }

            MessageResponse messageResponse;
            try
            {
                // The UUID returned by the send is recorded on the tracking info and used as the
                // key for both status updates. If either update throws, the document has already
                // gone out, but the run still reports ERROR.
                messageResponse = outbox.Send(receivedTransaction);
                receivedTransaction.TrackingInfo.ID = messageResponse.MessageUuid;
                receivedTransaction.TrackingInfo.Sent = true;

                //Mark outbox and inbox as processed, to avoid polling and confusion later
                DocumentService.ChangeDocStatus(receivedTransaction.DatabaseInfo.MySQLInfo, messageResponse.MessageUuid, "PROCESSED", _configuration, MessageDirection.Out);
                DocumentService.ChangeDocStatus(receivedTransaction.DatabaseInfo.MySQLInfo, messageResponse.MessageUuid, "PROCESSED", _configuration, MessageDirection.In);
            }
            catch (Exception ex)
            {
                var errorResponse = new APIResponse()
                {
                    Status = "ERROR",
                    Message = $"Error in sending test document: {ex.Message}"
                };
                Logger.Error("Could not send test document", ex);
                SendEmail(errorResponse.Message);
                return errorResponse;
            }

            // Reached only when loading, handler construction and sending all succeeded.
            return new APIResponse()
            {
                Status = "OK",
                Message = "Test document sent successfully. Message UUID: " + messageResponse.MessageUuid
            };
        }
        /// <summary>
        /// Failures while emailing are logged and swallowed, so an email problem never replaces the
        /// ERROR response the caller is about to return.
        /// </summary>
        private void SendEmail(string message)
        {
            try
            {
                // The recipients string is read as-is from configuration and passed straight to
                // EmailHelper.
                var recipients = _configuration.GetValue<string>("ReportTypes:TestOxalisConnection:EmailRecipients");
                EmailHelper.SendEmail(_configuration, "Oxalis Sending Error",
                    "Oxalis afsender test mislykkedes med følgende fejl: \\" + message, attachmentStream: null, attachmentName: null, emailRecipient: recipients);
            }
            catch (Exception ex)
            {
                Logger.Error("An error occurred while sending the email.", ex);
            }
        }
    }
}
