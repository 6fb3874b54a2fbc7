/*
 * Gives the application one Entity Framework Core context over a MySQL database and answers
 * queries about messages and account messages through it. Both constructors check the credentials,
 * choose a connection string (a configured "DefaultConnection" beats one built from the parts),
 * may add SslMode=Required, and set up the context with retry and timeout rules. Each data method
 * logs, runs one LINQ query on that shared context, and on any exception logs the error text and
 * rethrows the same exception. DisposeEF releases the context, so the data methods must be called
 * before it.
 */
using Pomelo.EntityFrameworkCore.MySql.Infrastructure.Internal;
using System;
using System.Linq;
using Microsoft.Extensions.Configuration;
using GarlaVia.Handler_Classes;
using GarlaVia.Models.OxalisContext;
using GarlaVia.Object_Classes;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace GarlaVia.Handler_Classes
{
    public class MySQLHandler
    {
        /// <summary>
        /// Holds the credentials and the final connection string that the context was built from.
        /// </summary>
        private MySQLDBInfo mySQLInfo;
        /// <summary>
        /// Created once in whichever constructor ran and used by every data method, so all queries
        /// and saves go through this one change tracker.
        /// </summary>
        private readonly OxalisDBContext _context;
        /// <summary>
        /// Makes Dispose idempotent, so the context is disposed at most once even if DisposeEF runs
        /// twice.
        /// </summary>
        private bool _disposed = false;

        public MySQLHandler(string mySQLServer, string mySQLDB, string mySQLUser, string mySQLPSW, IConfiguration configuration)
        {
            // A null or empty part is rejected even when "DefaultConnection" exists and the parts
            // would not end up in the connection string.
            if (string.IsNullOrEmpty(mySQLServer) ||
                string.IsNullOrEmpty(mySQLDB) ||
                string.IsNullOrEmpty(mySQLUser) ||
                string.IsNullOrEmpty(mySQLPSW))
            {
                throw new ArgumentException("MySQL server, database, username, and password must be provided.");
            }

            // GetValue<bool> yields false when the "useSSL" key is absent, so SSL is only added
            // when configured.
            bool useSSL = configuration.GetValue<bool>("useSSL");
            // With no "DefaultConnection", the string is assembled from the parts, e.g. server
            // "db1", user "u", password "p", database "d" give
            // "server=db1;user=u;pwd=p;database=d".
            this.mySQLInfo = new MySQLDBInfo
            {
                MySQLServer = mySQLServer,
                MySQLDatabase = mySQLDB,
                MySQLUsername = mySQLUser,
                MySQLPassword = mySQLPSW,
                ConnectionString = configuration.GetConnectionString("DefaultConnection") ??
                                  $"server={mySQLServer};user={mySQLUser};pwd={mySQLPSW};database={mySQLDB}"
            };

            if (useSSL)
            {
                // Appended to whichever string was chosen, the configured one included, e.g.
                // "server=db1;user=u;pwd=p;database=d;SslMode=Required".
                this.mySQLInfo.ConnectionString += ";SslMode=Required";
            }

            var optionsBuilder = new DbContextOptionsBuilder<OxalisDBContext>();
            // ServerVersion.AutoDetect opens a connection to read the server version, so the
            // constructor contacts the server and fails if it cannot be reached.
            optionsBuilder.UseMySql(
               this.mySQLInfo.ConnectionString,
               ServerVersion.AutoDetect(this.mySQLInfo.ConnectionString),
               mySqlOptions =>
               {
                   // Transient failures are retried up to five times with the delay between tries
                   // capped at 30 seconds; a null errorNumbersToAdd adds no error codes beyond the
                   // provider's defaults.
                   mySqlOptions.EnableRetryOnFailure(
                       maxRetryCount: 5,
                       maxRetryDelay: TimeSpan.FromSeconds(30),
                       errorNumbersToAdd: null);
                   // Each SQL command may run for up to 60 seconds before timing out.
                   mySqlOptions.CommandTimeout(60);
               });

            _context = new OxalisDBContext(optionsBuilder.Options);
        }

        /// <summary>
        /// The public way to release the context; the finalizer is then suppressed because nothing
        /// is left for it to do.
        /// </summary>
        public void DisposeEF()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the DisposeEF path (disposing true) touches _context; from the finalizer the
        /// context is left alone because it may already have been finalized itself.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _context.Dispose();
                }
                _disposed = true;
            }
        }

        ~MySQLHandler()
        {
            // Passing false means a finalizer run only sets the flag and never calls into the
            // context.
            Dispose(false);
        }

        /// <summary>
        /// Takes a prepared info object; a non-empty ConnectionString on it is kept as is and only
        /// an empty one is filled in the same way as in the other constructor.
        /// </summary>
        public MySQLHandler(MySQLDBInfo mySQLInfo, IConfiguration configuration)
        {
            if (mySQLInfo == null ||
                string.IsNullOrEmpty(mySQLInfo.MySQLServer) ||
                string.IsNullOrEmpty(mySQLInfo.MySQLDatabase) ||
                string.IsNullOrEmpty(mySQLInfo.MySQLUsername) ||
                string.IsNullOrEmpty(mySQLInfo.MySQLPassword))
            {
                throw new ArgumentException("MySQLInfo must contain server, database, username, and password.");
            }

            this.mySQLInfo = mySQLInfo;
            if (string.IsNullOrEmpty(this.mySQLInfo.ConnectionString))
            {
                this.mySQLInfo.ConnectionString = configuration.GetConnectionString("DefaultConnection") ??
                    $"server={mySQLInfo.MySQLServer};user={mySQLInfo.MySQLUsername};pwd={mySQLInfo.MySQLPassword};database={mySQLInfo.MySQLDatabase}";
            }

            bool useSSL = configuration.GetValue<bool>("useSSL");
            // The SSL suffix is appended even to a connection string supplied by the caller.
            if (useSSL)
            {
                this.mySQLInfo.ConnectionString += ";SslMode=Required";
            }

            var optionsBuilder = new DbContextOptionsBuilder<OxalisDBContext>();
            optionsBuilder.UseMySql(
                this.mySQLInfo.ConnectionString,
                ServerVersion.AutoDetect(this.mySQLInfo.ConnectionString),
                mySqlOptions =>
                {
                    mySqlOptions.EnableRetryOnFailure(
                        maxRetryCount: 5,
                        maxRetryDelay: TimeSpan.FromSeconds(30),
                        errorNumbersToAdd: null);
                    mySqlOptions.CommandTimeout(60);
                });

            _context = new OxalisDBContext(optionsBuilder.Options);
        }

        //###################Messages method####################################

        public string GetStacktraceByMessageUUID(string messageUUID, string direction)
        {
            Logger.Info(messageUUID, "GetStacktraceByMessageUUID");
            try
            {
                // Takes the first row matching both UUID and direction; no row and a null
                // stacktrace both give the placeholder text.
                var stacktrace = _context.Messages
                    .Where(m => m.MessageUuid == messageUUID && m.Direction == direction)
                    .Select(m => m.Stacktrace)
                    .FirstOrDefault();
                return stacktrace ?? "No stacktrace available";
            }
            catch (Exception ex)
            {
                Logger.Error($"Error while retrieving stacktrace for message UUID {messageUUID}: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Filters on UUID alone, so when an incoming and an outgoing row share a UUID the value
        /// comes from whichever row the database returns first; FirstOrDefault gives the type's
        /// default when nothing matches.
        /// </summary>
        public DateTime? GetReceivedDateByMessageUUID(string messageUUID)
        {
            Logger.Info(messageUUID, "GetReceivedDateByMessageUUID");
            try
            {
                var receivedDate = _context.Messages
                    .Where(m => m.MessageUuid == messageUUID)
                    .Select(m => m.Received)
                    .FirstOrDefault();
                return receivedDate;
            }
            catch (Exception ex)
            {
                Logger.Error($"Error while retrieving received date for message UUID {messageUUID}: {ex.Message}");
                throw;
            }
        }

        public listMessageResponseMessages getListMessageResponseMessageFromMysql(string messageUUID)
        {
            Logger.Info(messageUUID, "getListMessageResponseMessageFromMysql");
            try
            {
                // Only incoming rows are projected; the result is null when no incoming row has
                // this UUID.
                var response = _context.Messages
                    .Where(m => m.MessageUuid == messageUUID && m.Direction == "IN")
                    .Select(m => new listMessageResponseMessages
                    {
                        sender = m.Sender,
                        status = m.Status,
                        direction = m.Direction,
                        received = m.Received,
                        receiver = m.Receiver,
                        channel = m.Channel,
                        messageUuid = m.MessageUuid,
                        documentTypeId = m.DocumentTypeId,
                        peppolProcessId = m.PeppolProcessId
                    })
                    .FirstOrDefault();
                return response;
            }
            catch (Exception ex)
            {
                Logger.Error($"Error while retrieving message response for message UUID {messageUUID}: {ex.Message}");
                throw;
            }
        }

        public StandardBusinessDocument GetSpecificSBDasXmlDocumentFromMysql(string messageUUID, string direction = "IN")
        {
            Logger.Info(messageUUID, "GetSpecificSBDasXmlDocumentFromMysql");
            // Returned unchanged when no row or no content bytes exist, so callers get an empty
            // document rather than null.
            StandardBusinessDocument sbd = new StandardBusinessDocument();
            try
            {
                // Reading through the MessageContent navigation lets EF fetch only the Data bytes
                // by joining in SQL, without loading the message entity.
                var contentData = _context.Messages
                    .Where(m => m.MessageUuid == messageUUID && m.Direction == direction)
                    .Select(m => m.MessageContent.Data)
                    .FirstOrDefault();

                if (contentData != null)
                {
                    System.Xml.XmlDocument xmlDocument = new System.Xml.XmlDocument();
                    // The stored bytes are decoded as UTF-8 before parsing; malformed XML makes
                    // LoadXml throw, which the catch logs and rethrows.
                    string xmlString = System.Text.Encoding.UTF8.GetString(contentData);
                    xmlDocument.LoadXml(xmlString);
                    sbd = SBDHandler.LoadDocument(xmlDocument);
                }
                return sbd;
            }
            catch (Exception ex)
            {
                Logger.Error($"Error while retrieving specific SBD for message UUID {messageUUID}: {ex.Message}");
                throw;
            }
        }

        public void UpdateStatus(string messageUUID, string status, string direction = "IN")
        {
            Logger.Info(messageUUID, "UpdateStatus");
            try
            {
                // The entity is tracked by the context, so changing Status and calling SaveChanges
                // writes an UPDATE for that row only.
                var message = _context.Messages
                    .FirstOrDefault(m => m.MessageUuid == messageUUID && m.Direction == direction);
                if (message != null)
                {
                    message.Status = status;
                    _context.SaveChanges();
                }
                else
                {
                    // A missing row becomes a plain Exception that the catch below logs and
                    // rethrows to the caller.
                    throw new Exception("Message not found");
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error while updating status for message UUID {messageUUID}: {ex.Message}");
                throw;
            }
        }

        public System.Collections.Generic.List<string> GetDocumentsUUIDS(string oxalisUsername, string status)
        {
            try
            {
                // Selects incoming messages with the given status whose Account navigation has the
                // given username; an empty list means none matched.
                var uuids = _context.Messages
                    .Where(m => m.Status == status && m.Direction == "IN" && m.Account.Username == oxalisUsername)
                    .Select(m => m.MessageUuid)
                    .ToList();
                return uuids;
            }
            catch (Exception ex)
            {
                Logger.Error($"Error while retrieving document UUIDs for username {oxalisUsername}: {ex.Message}");
                throw;
            }
        }

        public string GetOutgoingDocumentStatusByMessageUUID(string messageUUID)
        {
            Logger.Info(messageUUID, "GetOutgoingDocumentStatusByMessageUUID");
            try
            {
                // Null when no outgoing row has this UUID.
                var status = _context.Messages
                    .Where(m => m.MessageUuid == messageUUID && m.Direction == "OUT")
                    .Select(m => m.Status)
                    .FirstOrDefault();
                return status;
            }
            catch (Exception ex)
            {
                Logger.Error($"Error while retrieving outgoing document status for message UUID {messageUUID}: {ex.Message}");
                throw;
            }
        }

        public int GetErrorDocumentsStatistics(string oxalisUsername)
        {
            Logger.Info(oxalisUsername, "GetErrorDocumentsStatistics");
            try
            {
                // Count is translated to SQL, so only the number of incoming ERROR rows for the
                // account crosses the wire.
                var count = _context.Messages
                    .Where(m => m.Status == "ERROR" && m.Direction == "IN" && m.Account.Username == oxalisUsername)
                    .Count();
                return count;
            }
            catch (Exception ex)
            {
                Logger.Error($"Error while retrieving error document statistics for username {oxalisUsername}: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Matches on UUID and status rather than direction, and removes only the first matching
        /// row; a missing row is thrown as an error.
        /// </summary>
        internal void DeleteEntryByMessageUUID(string status, string messageUUID)
        {
            Logger.Info(messageUUID, "DeleteEntryByMessageUUID");
            try
            {
                var message = _context.Messages
                    .FirstOrDefault(m => m.MessageUuid == messageUUID && m.Status == status);
                if (message != null)
                {
                    _context.Messages.Remove(message);
                    _context.SaveChanges();
                }
                else
                {
                    throw new Exception("Message not found");
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error while deleting entry for message UUID {messageUUID}: {ex.Message}");
                throw;
            }
        }

        //###################AccountDocuments method####################################

        public System.Collections.Generic.List<AccountMessage> GetAccountMessages(string oxalisUsername)
        {
            Logger.Info(oxalisUsername, "GetAccountMessages");
            try
            {
                // The explicit join links each account message to its account through AccountId;
                // as an inner join it drops account messages whose AccountId matches no account
                // row.
                var messages = _context.AccountMessages
                    .Join(_context.Accounts,
                          am => am.AccountId,
                          a => a.Id,
                          (am, a) => new { AccountMessage = am, Account = a })
                    .Where(joined => joined.Account.Username == oxalisUsername)
                    .Select(joined => joined.AccountMessage)
                    .ToList();
                return messages;
            }
            catch (Exception ex)
            {
                Logger.Error($"Error while retrieving account messages for username {oxalisUsername}: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Removes only the first account message with this UUID; when none exists nothing happens
        /// and no error is raised.
        /// </summary>
        public void DeleteAccountMessageByUUID(string messageUUID)
        {
            Logger.Info(messageUUID, "DeleteAccountMessageByUUID");
            try
            {
                var message = _context.AccountMessages
                    .FirstOrDefault(m => m.MessageUUID == messageUUID);
                if (message != null)
                {
                    _context.AccountMessages.Remove(message);
                    _context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error while deleting document for message UUID {messageUUID}: {ex.Message}");
                throw;
            }
        }
    }
}
