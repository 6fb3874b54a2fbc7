/*
 * Records exchange and log data through one Entity Framework context that is built once per
 * handler. The constructors get the base class's ConnectionString and the ledger, and the context
 * provider turns them into that context; the methods then add, change, remove or read entities on
 * it and call SaveChanges. The four exchange inserts each build an NsTsExchange row from a
 * different source: a transaction, a corrected entry, a standard business document or loose field
 * values. Other methods keep error-marked entries and original tracking IDs, and manage two log
 * tables, picking one by whether status equals "ERROR". DisposeEF releases the context, and no
 * method should be called after it.
 */
using GarlaVia.Database;
using GarlaVia.Models.NS_ExchangeContext;
using GarlaVia.Object_Classes;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using System.Data;
using System.Data.SqlTypes;
using System.Text;
using System.Xml;

namespace GarlaVia.Handler_Classes.DB_EntityFramwork
{
    /// <summary>
    /// All methods share the single context, so an entity left tracked by a failed save stays in
    /// the Added state. The next SaveChanges on the same handler tries to write it again, which is
    /// why some catch blocks detach entities.
    /// </summary>
    public class NavisionDBHandler : MicrosoftDatabaseHandler
    {
        /// <summary>
        /// Created in the constructors and disposed only by DisposeEF; the methods never create a
        /// context of their own.
        /// </summary>
        EdeliveryNSContext _context;

        private bool _disposed;

        /// <summary>
        /// Only the constructor that takes IConfiguration sets this; after the other constructor it
        /// is passed to the provider as null.
        /// </summary>
        IConfiguration? _configuration;

        INSDBContextProvider? _contextProvider;

        string _ledger = string.Empty;


        /// <summary>
        /// The provider and ledger are assigned before CreateDbContext runs, because
        /// CreateDbContext reads _contextProvider, and _configuration is still null here.
        /// ConnectionString comes from the base constructor, which has already run with the server,
        /// database, SSL and failover arguments.
        /// </summary>
        public NavisionDBHandler(INSDBContextProvider contextProvider, string server, string database, string ledger, bool useSSL, bool MultiSubnetFailover, string multiSubnetServer = "") : base(server, database, useSSL, MultiSubnetFailover, multiSubnetServer)
        {
            _contextProvider = contextProvider;
            _ledger = ledger;
            _context = CreateDbContext(ConnectionString, _ledger);
        }

        /// <summary>
        /// Same as the other constructor, but takes server and database from dbInfo and keeps the
        /// configuration for the context provider.
        /// </summary>
        public NavisionDBHandler(INSDBContextProvider contextProvider, IConfiguration configuration, NavisionDBInfo dbInfo, string ledger, bool useSSL, bool MultiSubnetFailover, string multiSubnetServer = "") : base(dbInfo.SqlServer, dbInfo.Database, useSSL, MultiSubnetFailover, multiSubnetServer)
        {
            _contextProvider = contextProvider;
            _configuration = configuration;
            _ledger = ledger;
            _context = CreateDbContext(ConnectionString, _ledger);
        }

        /// <summary>
        /// The connectionString and ledger parameters are passed on, but the configuration is
        /// always read from the field.
        /// </summary>
        private EdeliveryNSContext CreateDbContext(string connectionString, string ledger)
        {
            return _contextProvider.CreateDbContext(_configuration, connectionString, ledger);
        }

        /// <summary>
        /// After this call the handler's context is disposed, so any further insert, delete or
        /// query on the handler will fail. Finalization is suppressed because the managed cleanup
        /// has already happened.
        /// </summary>
        public void DisposeEF()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The _disposed flag turns a second call into a no-op. The context is disposed only when
        /// disposing is true, so the finalizer path never touches it.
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

        /// <summary>
        /// Runs only if DisposeEF was not called; it passes false, so it releases nothing and just
        /// marks the handler disposed.
        /// </summary>
        ~NavisionDBHandler()
        {
            Dispose(false);
        }

        /// <summary>
        /// TrackingId falls back to RefID when the tracking ID is null or empty. Time is
        /// SqlDateTime.MinValue's date plus the current clock time, so only the time of day carries
        /// meaning; for example 14:30:05 is stored on that fixed date. ValidationError is 1 exactly
        /// when errorMessage is non-empty. In ErrorMessage each apostrophe becomes "´", which keeps
        /// the length unchanged, so cutting at Math.Min(errorMessage.Length, 250) is in range; a
        /// 300-character message keeps its first 250 characters.
        /// </summary>
        public void InsertIntoExchangeTableOnSend(Transaction transaction, string errorMessage)
        {
            var nSTSExchange = new NsTsExchange
            {
                Date = DateTime.Now.Date,
                Time = SqlDateTime.MinValue.Value.Add(DateTime.Now.TimeOfDay),
                Status = 1,
                UserId = AppDomain.CurrentDomain.FriendlyName,
                TrackingId = string.IsNullOrEmpty(transaction.TrackingInfo.ID) ? transaction.TrackingInfo.RefID : transaction.TrackingInfo.ID,
                SendDocumentResponse = 1,
                SenderCertificate = string.Empty,
                ValidationError = string.IsNullOrEmpty(errorMessage) ? (byte)0 : (byte)1,
                NavisionError = string.Empty,
                Namespace = transaction.DocumentInfo.Namespace,
                Root = transaction.DocumentInfo.Root,
                TsStatus = transaction.Status,
                TsTableId = transaction.DocumentInfo.TableId,
                TsDocumentId = transaction.DocumentInfo.DocumentId,
                SenderPartyIdentifier = transaction.Sender.EAN,
                SenderPartyIdentifierType = transaction.Sender.KeyType,
                ReceiverPartyIdentifier = transaction.Receiver.EAN,
                ReceiverPartyIdentifierType = transaction.Receiver.KeyType,
                CustomizationId = transaction.DocumentInfo.CustomizationID,
                ErrorMessage = !string.IsNullOrEmpty(errorMessage) ? errorMessage.Replace("'", "´").Substring(0, Math.Min(errorMessage.Length, 250)) : string.Empty,
                StatusChangedBy = string.Empty
            };

            // Exceptions from SaveChanges are not caught here and reach the caller unchanged.
            _context.NsTsExchanges.Add(nSTSExchange);
            _context.SaveChanges();
        }

        /// <summary>
        /// Sender and Receiver are expected as "type:identifier"; for example "0088:12345" gives
        /// type "0088" and identifier "12345". A value without a colon throws
        /// IndexOutOfRangeException, and text after a second colon is dropped. SDresponse goes
        /// through byte.Parse, so it must be a whole number from 0 to 255, or the call throws
        /// before anything is added.
        /// </summary>
        public void InsertIntoExchangeTableCorrectedEntry(Entry entry, string originalTrackingId, string SDresponse = "0", string status = "OK", string errorMessage = "", string custID = "", string documentid = "0", int tableid = 0)
        {

            var nSTSExchange = new NsTsExchange
            {
                Date = System.DateTime.Now.Date,
                Time = SqlDateTime.MinValue.Value.Add(System.DateTime.Now.TimeOfDay),
                Status = 1,
                UserId = AppDomain.CurrentDomain.FriendlyName,
                TrackingId = originalTrackingId,
                SendDocumentResponse = byte.Parse(SDresponse),
                SenderCertificate = string.Empty,
                ValidationError = string.IsNullOrEmpty(errorMessage) ? (byte)0 : (byte)1,
                NavisionError = string.Empty,
                Namespace = entry.DocumentTypeId,
                Root = entry.Type,
                TsStatus = status,
                TsTableId = tableid,
                TsDocumentId = documentid,
                SenderPartyIdentifier = entry.Sender.Split(':')[1],
                SenderPartyIdentifierType = entry.Sender.Split(':')[0],
                ReceiverPartyIdentifier = entry.Receiver.Split(':')[1],
                ReceiverPartyIdentifierType = entry.Receiver.Split(':')[0],
                CustomizationId = custID,
                ErrorMessage = !string.IsNullOrEmpty(errorMessage) ? errorMessage.Replace("'", "´").Substring(0, Math.Min(errorMessage.Length, 250)) : string.Empty,
                StatusChangedBy = string.Empty
            };

            _context.NsTsExchanges.Add(nSTSExchange);
            _context.SaveChanges();
        }

        /// <summary>
        /// The document's InstanceIdentifier becomes the TrackingId. Unlike the other exchange
        /// inserts, UserId is left empty. The error text gets the same apostrophe replacement and
        /// 250-character cut as the other inserts.
        /// </summary>
        public void InsertIntoExchangeSBDTable(StandardBusinessDocument standardBusinessDocument, string originalTrackingId, string SDresponse = "0", string status = "OK", string errorMessage = "", string documentid = "", int tableid = 0)
        {
            Logger.Info("Inserting document with reference: " + standardBusinessDocument.SBDH.DocumentIdentification.InstanceIdentifier);
            var error = string.Empty;
            byte valid = 0;
            if (!string.IsNullOrEmpty(errorMessage))
            {
                valid = 1;
                error = errorMessage.Replace("'", "´");
                if (error.Length > 250)
                {
                    error = error.Substring(0, 250);
                }
            }
            var documentTypeTemp = standardBusinessDocument.SBDH.DocumentIdentification.Type;
            // First throws InvalidOperationException when no scope has the type "DOCUMENTID", so
            // such a document never reaches the insert.
            var scopeTemp = standardBusinessDocument.SBDH.BusinessScope.Scope.First(i => i.Type == "DOCUMENTID");

            // When the header has no document type, the root element's local name from the payload
            // XML is used instead. A malformed payload makes LoadXml throw, and a missing payload
            // gives "Unknown".
            if(documentTypeTemp.IsNullOrEmpty())
            {
                if(!standardBusinessDocument.payload.IsNullOrEmpty())
                {
                    System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                    xmlDoc.LoadXml(standardBusinessDocument.payload);
                    documentTypeTemp = xmlDoc.DocumentElement?.LocalName;
                }
                else
                {
                    documentTypeTemp = "Unknown";
                }
            }

            // The DOCUMENTID scope identifier is split on "##": the part before "::" in the first
            // half becomes Namespace, and the part before "::" in the second half becomes
            // CustomizationId, with "NKS" stored as empty. For example
            // "urn:a:Invoice-2##urn:b:cust::2.1" gives Namespace "urn:a:Invoice-2" and
            // CustomizationId "urn:b:cust". An identifier without "##" throws
            // IndexOutOfRangeException. Apostrophes are removed from SDresponse before it is
            // parsed as a byte.
            var nSTSExchange = new NsTsExchange
            {
                Date = System.DateTime.Now.Date,
                Time = SqlDateTime.MinValue.Value.Add(System.DateTime.Now.TimeOfDay),
                Status = 1,
                UserId = string.Empty,
                TrackingId = standardBusinessDocument.SBDH.DocumentIdentification.InstanceIdentifier,
                SendDocumentResponse = byte.Parse(SDresponse.Replace("'", "")),
                SenderCertificate = string.Empty,
                ValidationError = valid,
                NavisionError = string.Empty,
                Namespace = scopeTemp.InstanceIdentifier.Split("##")[0].Split("::")[0],
                Root = documentTypeTemp,
                TsStatus = status,
                TsTableId = tableid,
                TsDocumentId = documentid,
                SenderPartyIdentifier = standardBusinessDocument.SBDH.Sender.Identifier.IdentifierValue.Split(':')[1],
                SenderPartyIdentifierType = standardBusinessDocument.SBDH.Sender.Identifier.IdentifierValue.Split(':')[0],
                ReceiverPartyIdentifier = standardBusinessDocument.SBDH.Receiver.Identifier.IdentifierValue.Split(':')[1],
                ReceiverPartyIdentifierType = standardBusinessDocument.SBDH.Receiver.Identifier.IdentifierValue.Split(':')[0],
                CustomizationId = scopeTemp.InstanceIdentifier.Split("##")[1].Split("::")[0] == "NKS" ? string.Empty : scopeTemp.InstanceIdentifier.Split("##")[1].Split("::")[0],
                ErrorMessage = error,
                StatusChangedBy = string.Empty
            };
            _context.NsTsExchanges.Add(nSTSExchange);
            try
            {
                // The filter catches only a DbUpdateException whose inner SqlException message
                // contains "truncated"; every other failure passes out unchanged. The caught case
                // logs each field with its length, so the oversized column can be found.
                _context.SaveChanges();
            }
            catch (DbUpdateException ex) when (ex.InnerException is Microsoft.Data.SqlClient.SqlException sqlEx 
                && sqlEx.Message.Contains("truncated"))
            {
                // Log the entity values to debug the truncation issue
                Logger.Error("DbUpdateException: String or binary data would be truncated. Field values:");
                Logger.Error($"TrackingId: {nSTSExchange.TrackingId} (Length: {nSTSExchange.TrackingId?.Length})");
                Logger.Error($"SenderPartyIdentifier: {nSTSExchange.SenderPartyIdentifier} (Length: {nSTSExchange.SenderPartyIdentifier?.Length})");
                Logger.Error($"ReceiverPartyIdentifier: {nSTSExchange.ReceiverPartyIdentifier} (Length: {nSTSExchange.ReceiverPartyIdentifier?.Length})");
                Logger.Error($"Namespace: {nSTSExchange.Namespace} (Length: {nSTSExchange.Namespace?.Length})");
                Logger.Error($"Root: {nSTSExchange.Root} (Length: {nSTSExchange.Root?.Length})");
                Logger.Error($"TsStatus: {nSTSExchange.TsStatus} (Length: {nSTSExchange.TsStatus?.Length})");
                Logger.Error($"TsTableId: {nSTSExchange.TsTableId}");
                Logger.Error($"TsDocumentId: {nSTSExchange.TsDocumentId} (Length: {nSTSExchange.TsDocumentId?.Length})");
                Logger.Error($"SenderPartyIdentifierType: {nSTSExchange.SenderPartyIdentifierType} (Length: {nSTSExchange.SenderPartyIdentifierType?.Length})");
                Logger.Error($"ReceiverPartyIdentifierType: {nSTSExchange.ReceiverPartyIdentifierType} (Length: {nSTSExchange.ReceiverPartyIdentifierType?.Length})");
                Logger.Error($"CustomizationId: {nSTSExchange.CustomizationId} (Length: {nSTSExchange.CustomizationId?.Length})");
                Logger.Error($"ErrorMessage: {nSTSExchange.ErrorMessage} (Length: {nSTSExchange.ErrorMessage?.Length})");
                Logger.Error($"UserId: {nSTSExchange.UserId} (Length: {nSTSExchange.UserId?.Length})");
                Logger.Error($"SenderCertificate: {nSTSExchange.SenderCertificate} (Length: {nSTSExchange.SenderCertificate?.Length})");
                Logger.Error($"NavisionError: {nSTSExchange.NavisionError} (Length: {nSTSExchange.NavisionError?.Length})");
                Logger.Error($"StatusChangedBy: {nSTSExchange.StatusChangedBy} (Length: {nSTSExchange.StatusChangedBy?.Length})");
                // The original exception is kept as the inner exception. The entity is not
                // detached here, so it stays tracked in the Added state.
                throw new Exception("SaveChanges failed: String or binary data would be truncated. See logs for field details.", ex);
            }
        }

        /// <summary>
        /// Returns an empty string on success and error text instead of throwing when the save
        /// fails. Parsing of SBDDateTimeString and SDresponse happens before the try block,
        /// however, so bad values there still throw to the caller.
        /// </summary>
        public string InsertIntoExchangeTable(string toEAN, string fromEAN, string trackingId, string originalTrackingId, string userId, string errorMessage, string SDresponse, string certificateSubject, string nameSpace, string root, int tableid, string documentid, string SenderPartyIdentifierType, string ReceiverPartyIdentifierType, string CustomizationID, string status, string SBDDateTimeString, bool errorMarkedEntry)
        {
            string start = "'";
            string changeStart = "´";
            string error = "";
            byte valid = 0;

            // The date is taken from the parsed offset value as written, with no time zone
            // conversion. The time is the second space-separated token, parsed onto a fixed day,
            // and only its time of day is kept. For example, a time token of "10:15:30" is stored
            // as 10:15:30 on SqlDateTime.MinValue's date. A string without a space throws
            // IndexOutOfRangeException.
            var SBDDateTimeTemp = DateTimeOffset.Parse(SBDDateTimeString);
            DateTime SBDDate = SBDDateTimeTemp.Date;
            string[] SBDDateTimeList = SBDDateTimeString.Split(' ');
            DateTime SBDTime = DateTime.Parse("1754-01-01T" + SBDDateTimeList[1]);

            if (!string.IsNullOrEmpty(errorMessage))
            {
                // For an error-marked entry the message is still stored, but ValidationError stays
                // 0.
                if(!errorMarkedEntry)
                    valid = 1;

                error = errorMessage.Replace(start, changeStart);
                if (error.Length > 250)
                {
                    error = error.Substring(0, 250);
                }
            }

            // Apostrophes in the certificate subject are doubled rather than replaced, so "A'B"
            // becomes "A''B"; error texts use "´" instead.
            var changeCertificate = "''";


            certificateSubject = certificateSubject.Replace(start, changeCertificate);

            // Strips quoting apostrophes, so "'1'" parses as 1.
            string sendingResponse = SDresponse.Replace("'", "");

            var nSTSExchange = new NsTsExchange
            {
                Date = SBDDate,
                Time = SqlDateTime.MinValue.Value.Add(SBDTime.TimeOfDay),
                Status = 1,
                UserId = userId.ToUpper(),
                TrackingId = trackingId,
                SendDocumentResponse = byte.Parse(sendingResponse),
                SenderCertificate = certificateSubject,
                ValidationError = valid,
                NavisionError = string.Empty,
                Namespace = nameSpace,
                Root = root,
                TsStatus = status,
                TsTableId = tableid,
                TsDocumentId = documentid,
                SenderPartyIdentifier = fromEAN,
                SenderPartyIdentifierType = SenderPartyIdentifierType,
                ReceiverPartyIdentifier = toEAN,
                ReceiverPartyIdentifierType = ReceiverPartyIdentifierType,
                CustomizationId = CustomizationID,
                ErrorMessage = error.Replace("'", ""),
                StatusChangedBy = string.Empty
            };
            // The outer catch also receives the wrapped truncation exception thrown by the inner
            // catch, so both paths end in the returned error text.
            try
            {
                _context.NsTsExchanges.Add(nSTSExchange);
                try
                {
                    _context.SaveChanges();
                }
                catch (DbUpdateException ex) when (ex.InnerException is Microsoft.Data.SqlClient.SqlException sqlEx 
                    && sqlEx.Message.Contains("truncated"))
                {
                    // Log the entity values to debug the truncation issue
                    Logger.Error("DbUpdateException: String or binary data would be truncated. Field values:");
                    Logger.Error($"TrackingId: {nSTSExchange.TrackingId} (Length: {nSTSExchange.TrackingId?.Length})");
                    Logger.Error($"SenderPartyIdentifier: {nSTSExchange.SenderPartyIdentifier} (Length: {nSTSExchange.SenderPartyIdentifier?.Length})");
                    Logger.Error($"ReceiverPartyIdentifier: {nSTSExchange.ReceiverPartyIdentifier} (Length: {nSTSExchange.ReceiverPartyIdentifier?.Length})");
                    Logger.Error($"Namespace: {nSTSExchange.Namespace} (Length: {nSTSExchange.Namespace?.Length})");
                    Logger.Error($"Root: {nSTSExchange.Root} (Length: {nSTSExchange.Root?.Length})");
                    Logger.Error($"TsStatus: {nSTSExchange.TsStatus} (Length: {nSTSExchange.TsStatus?.Length})");
                    Logger.Error($"TsTableId: {nSTSExchange.TsTableId}");
                    Logger.Error($"TsDocumentId: {nSTSExchange.TsDocumentId} (Length: {nSTSExchange.TsDocumentId?.Length})");
                    Logger.Error($"SenderPartyIdentifierType: {nSTSExchange.SenderPartyIdentifierType} (Length: {nSTSExchange.SenderPartyIdentifierType?.Length})");
                    Logger.Error($"ReceiverPartyIdentifierType: {nSTSExchange.ReceiverPartyIdentifierType} (Length: {nSTSExchange.ReceiverPartyIdentifierType?.Length})");
                    Logger.Error($"CustomizationId: {nSTSExchange.CustomizationId} (Length: {nSTSExchange.CustomizationId?.Length})");
                    Logger.Error($"ErrorMessage: {nSTSExchange.ErrorMessage} (Length: {nSTSExchange.ErrorMessage?.Length})");
                    Logger.Error($"UserId: {nSTSExchange.UserId} (Length: {nSTSExchange.UserId?.Length})");
                    Logger.Error($"SenderCertificate: {nSTSExchange.SenderCertificate} (Length: {nSTSExchange.SenderCertificate?.Length})");
                    Logger.Error($"NavisionError: {nSTSExchange.NavisionError} (Length: {nSTSExchange.NavisionError?.Length})");
                    Logger.Error($"StatusChangedBy: {nSTSExchange.StatusChangedBy} (Length: {nSTSExchange.StatusChangedBy?.Length})");
                    throw new Exception("SaveChanges failed: String or binary data would be truncated. See logs for field details.", ex);
                }
            }
            catch (Exception ex)
            {
                // This method reports failure through the returned text, including the wrapped
                // truncation message. An empty string means the row was saved. The failed row is
                // detached, so that later saves on this handler do not try it again.
                _context.Entry(nSTSExchange).State = EntityState.Detached;
                // The returned text has a fixed prefix followed by the exception's message;
                // callers tell success from failure by whether the string is empty.
                return "Error. TSHandler.Handler.SQLHandler_InsertExchange: Exception=" + ex.Message;
            }

            return "";
        }

        /// <summary>
        /// The row links a tracking ID to its original tracking ID.
        /// </summary>
        public void InsertIntoNSTSOriginalTrackingID(string trackingId, string originalTrackingID)
        {
            try
            {
                var obj = new NsTsOriginalTrackingId
                {
                    TrackingId = trackingId,
                    OriginalTrackingId = originalTrackingID
                };
                _context.NsTsOriginalTrackingIds.Add(obj);
                _context.SaveChanges();
            }
            catch (DbUpdateException ex) when (ex.InnerException is Microsoft.Data.SqlClient.SqlException sqlEx)
            {
                // The insert is skipped on a duplicate and any other SQL error is rethrown.
                if (sqlEx.Number == 2627 || sqlEx.Number == 2601) // Primary key violation or duplicate key
                {
                    // Detach all tracked entities
                    _context.ChangeTracker.Entries().ToList().ForEach(e => e.State = EntityState.Detached);
                }
                else
                {
                    // An exception thrown inside a catch clause is not handled by the sibling
                    // catch below, so this message reaches the caller without the second prefix.
                    throw new Exception("Could not insert OriginalTracking in NSTSOriginalTrackingID : " + sqlEx.Message);
                }
            }
            catch (Exception ex)
            {
                // Any other failure, including a DbUpdateException without an inner SqlException,
                // is wrapped with only its message text; the original exception is not attached.
                throw new Exception("Could not insert OriginalTracking in NSTSOriginalTrackingID : " + ex.Message);
            }
        }

        /// <summary>
        /// A duplicate key becomes an update: the context is cleared, the existing row is loaded by
        /// TrackingId, its flag is set to 1, and it is saved again.
        /// </summary>
        public void InsertIntoNSTSErrorMarkedEntries(string trackingId)
        {
            try
            {
                var obj = new NsTsErrorMarkedEntry
                {
                    TrackingId = trackingId,
                    ErrorMarkedEntry = 1
                };
                _context.NsTsErrorMarkedEntries.Add(obj);
                _context.SaveChanges();
            }
            catch (DbUpdateException ex) when (ex.InnerException is Microsoft.Data.SqlClient.SqlException sqlEx)
            {
                if (sqlEx.Number == 2627 || sqlEx.Number == 2601) // Primary key violation or duplicate key
                {
                    // Detach all tracked entities
                    _context.ChangeTracker.Entries().ToList().ForEach(e => e.State = EntityState.Detached);
                    // Update the existing TrackingId
                    var existingEntry = _context.NsTsErrorMarkedEntries.SingleOrDefault(e => e.TrackingId == trackingId);
                    // If the row cannot be found, for example because it was removed in between,
                    // nothing is written and no error is raised. An exception from the second
                    // SaveChanges leaves the catch clause directly and is not wrapped by the
                    // clause below.
                    if (existingEntry != null)
                    {
                        existingEntry.ErrorMarkedEntry = 1;
                        _context.SaveChanges();
                    }
                }
                else
                {
                    throw new Exception("InsertIntoNSTSfailed: " + sqlEx.Message);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Could not insert ErrorMarkedEntry in NSTSErrorMarkedEntries: " + ex.Message);
            }
        }

        /// <summary>
        /// A status of exactly "ERROR" selects the error log table, and any other value selects the
        /// processed log table. SingleOrDefault throws when more than one row has the MessageId,
        /// and that exception is then wrapped below; DeleteDuplicateEntriesInNSLogTable removes
        /// such repeats. No match deletes nothing.
        /// </summary>
        public void DeleteEntryINNavisionOxalisHandlerByMessageUUID(string messageUUID, string status)
        {
            try
            {
                if (status == "ERROR")
                {
                    var deleteObj = _context.NsTsOxalisErrors.SingleOrDefault(e => e.MessageId == messageUUID);
                    if (deleteObj != null)
                    {
                        _context.NsTsOxalisErrors.Remove(deleteObj);
                        _context.SaveChanges();
                    }
                }
                else
                {
                    var deleteObj = _context.NsTsOxalisProcesseds.SingleOrDefault(e => e.MessageId == messageUUID);
                    if (deleteObj != null)
                    {
                        _context.NsTsOxalisProcesseds.Remove(deleteObj);
                        _context.SaveChanges();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Could not delete entry in NS table: " + ex.Message);
            }
        }

        /// <summary>
        /// AsEnumerable loads the whole chosen table into memory, and the grouping by MessageId
        /// runs there. For each MessageId, the first row in query order is kept and the rest are
        /// removed; three rows sharing "X" lose two. There is no ordering, so which row survives
        /// depends on the order the database returns them in.
        /// </summary>
        public void DeleteDuplicateEntriesInNSLogTable(string status)
        {
            Logger.Info(status);
            try
            {
                // Same status rule as the other log methods: "ERROR" for errors, anything else for
                // processed entries.
                if (status == "ERROR")
                {
                    var duplicates = _context.NsTsOxalisErrors
                    .AsEnumerable()
                    .GroupBy(e => e.MessageId)
                    .Where(g => g.Count() > 1)
                    .SelectMany(g => g.Skip(1))
                    .ToList();

                    _context.NsTsOxalisErrors.RemoveRange(duplicates);
                    _context.SaveChanges();
                }
                else
                {
                    var duplicates = _context.NsTsOxalisProcesseds
                    .AsEnumerable()
                    .GroupBy(e => e.MessageId)
                    .Where(g => g.Count() > 1)
                    .SelectMany(g => g.Skip(1))
                    .ToList();

                    _context.NsTsOxalisProcesseds.RemoveRange(duplicates);
                    _context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Could not delete duplicate entries in NS table: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns every MessageId in the chosen table, repeats included, and an empty list when
        /// the table has no rows.
        /// </summary>
        public List<string> CheckForEntryinNSLogTable(string status)
        {
            try
            {
                if (status == "ERROR")
                {
                    var errorIDs = _context.NsTsOxalisErrors
                        .Select(e => e.MessageId)
                        .ToList();
                    return errorIDs;
                }
                else
                {
                    var errorIDs = _context.NsTsOxalisProcesseds
                        .Select(e => e.MessageId)
                        .ToList();
                    return errorIDs;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Could not select messageUUIDs from NS table: " + ex.Message);
            }
        }

        /// <summary>
        /// Every row of the chosen table is loaded and deleted one by one through SaveChanges, not
        /// through an SQL TRUNCATE. The method returns an empty string on success and throws on
        /// failure.
        /// </summary>
        public string TruncateNSTSOxalisLog(string status)
        {
            try
            {
                if (status == "ERROR")
                {
                    _context.NsTsOxalisErrors.RemoveRange(_context.NsTsOxalisErrors);
                }
                else
                {
                    _context.NsTsOxalisProcesseds.RemoveRange(_context.NsTsOxalisProcesseds);
                }
                _context.SaveChanges();
            }
            catch (Exception ex)
            {
                throw new Exception("Could not truncate table OxalisError: " + ex.Message);
            }
            return "";
        }

        /// <summary>
        /// The row goes to the error table when status is "ERROR" and to the processed table
        /// otherwise. Any failure is rethrown with both the outer and the inner exception message
        /// in the text.
        /// </summary>
        public void SQLHandler_InsertIntoNSTSOxalisLog(OxalisErrorLogEntry entry, string status)
        {
            Logger.Info("Inserting entry into NS table: " + entry.MessageID);
            try
            {
                var trimmedMessageID = entry.MessageID;
                var messageIDErrorMessage = string.Empty;

                // A MessageID longer than 36 characters is cut to its first 34 characters plus
                // "..", 36 in all; a 40-character ID loses its last 6 characters. A note about the
                // cut is put in front of the stack trace.
                if (!string.IsNullOrEmpty(trimmedMessageID) && trimmedMessageID.Length > 36)
                {
                    trimmedMessageID = trimmedMessageID.Substring(0, 34) + "..";
                    messageIDErrorMessage = "MessageID was too long and has been trimmed. Further handling of document will fail as is. Seek NS Support \n";
                }

                // The stored stack trace bytes are decoded as UTF-8, the note is put in front, and
                // the result is encoded back. A null stack trace becomes just the note, or an
                // empty byte array when there is no note.
                var stacktrace = messageIDErrorMessage + (entry.Stacktrace != null ? Encoding.UTF8.GetString(entry.Stacktrace) : string.Empty);
                var stacktraceBytes = Encoding.UTF8.GetBytes(stacktrace);
                if (status == "ERROR")
                {
                    var row = new NsTsOxalisError
                    {
                        Receiver = entry.Receiver,
                        Sender = entry.Sender,
                        Direction = entry.Direction,
                        MessageId = trimmedMessageID,
                        DocumentStatus = entry.DocumentStatus,
                        Stacktrace = stacktraceBytes,
                        XmlSbdh = entry.XmlSBDH,
                        XmlPayload = entry.XmlPayload,
                        DocumentType = entry.DocumentType,
                        Date = entry.Date,
                        PresumedId = string.IsNullOrEmpty(entry.PresumedId) ? string.Empty : entry.PresumedId.Length > 60 ? entry.PresumedId.Substring(0, 60) : entry.PresumedId
                    };
                    _context.NsTsOxalisErrors.Add(row);
                }
                else
                {
                    var row = new NsTsOxalisProcessed
                    {
                        Receiver = entry.Receiver,
                        Sender = entry.Sender,
                        Direction = entry.Direction,
                        MessageId = trimmedMessageID,
                        DocumentStatus = entry.DocumentStatus,
                        Stacktrace = stacktraceBytes,
                        XmlSbdh = entry.XmlSBDH,
                        XmlPayload = entry.XmlPayload,
                        DocumentType = entry.DocumentType,
                        Date = entry.Date,
                        PresumedId = string.IsNullOrEmpty(entry.PresumedId) ? string.Empty : entry.PresumedId.Length > 60 ? entry.PresumedId.Substring(0, 60) : entry.PresumedId
                    };
                    _context.NsTsOxalisProcesseds.Add(row);
                }
                _context.SaveChanges();
            }
            catch (Exception ex)
            {
                throw new Exception("Could not insert OxalisLog: " + ex.Message + " inner: " + (ex.InnerException != null ? ex.InnerException.Message : string.Empty));
            }
        }
    }
}
