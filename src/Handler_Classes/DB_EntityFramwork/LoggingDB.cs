/*
 * Reads and writes document rows in a SQL Server logging database through one Entity Framework
 * context, which the constructor builds from the base handler's connection string. Rows are keyed
 * by tracking id and split by direction. A row with an empty RefTrackingId counts as inbound, and
 * a row with a reference counts as outbound. InsertIntoLoggingDb adds a row, and when the key
 * already exists it records the error on the stored row through UpdateDocumentError. DisposeEF
 * releases the context.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using GarlaVia.Models.LoggingDBContext;

namespace GarlaVia.Handler_Classes.DB_EntityFramwork
{
    public class LoggingDB : MicrosoftDatabaseHandler
    {
        /// <summary>
        /// Makes sure Dispose(bool) releases the context at most once.
        /// </summary>
        private bool _disposed = false;
        /// <summary>
        /// Created once and used by every query and save, so tracked entities carry over between
        /// calls.
        /// </summary>
        private readonly LoggingDBContext _context;

        public void DisposeEF()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// disposing is true only when called from DisposeEF. From the finalizer it is false and
        /// the context is left alone, because managed objects may already be finalized by then.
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

        ~LoggingDB()
        {
            Dispose(false);
        }

        /// <summary>
        /// The base handler supplies ConnectionString, which must be ready before the options below
        /// read it.
        /// </summary>
        public LoggingDB(LoggingDBInfo info, bool useSSL, bool MultiSubnetFailover)
            : base(info.SqlServer, info.Database, useSSL, MultiSubnetFailover, "")
        {
            var optionsBuilder = new DbContextOptionsBuilder<LoggingDBContext>();

            optionsBuilder.UseSqlServer(ConnectionString, sqlServerOptions => {
                // Transient failures are retried up to 5 times, with delays capped at 30 seconds.
                // A null errorNumbersToAdd keeps only the provider's default transient errors.
                sqlServerOptions.EnableRetryOnFailure(
                maxRetryCount: 5, 
                maxRetryDelay: TimeSpan.FromSeconds(30),  
                errorNumbersToAdd: null );
                sqlServerOptions.CommandTimeout(120);  
            });

            _context = new LoggingDBContext(optionsBuilder.Options, ConnectionString);
        }

        /// <summary>
        /// Matches on TrackingId and OriginalTo only, so this can return an inbound or an outbound
        /// row, whichever the database yields first.
        /// </summary>
        public string SelectDocument(string trackingId, string ReceiverEan)
        {
            try
            {
                var selectedDocument = _context.TblDocuments.FirstOrDefault(d => d.TrackingId == trackingId && d.OriginalTo == ReceiverEan);
                if (selectedDocument != null)
                {
                    return selectedDocument.XmlDocument;
                }
                else
                {
                    Logger.Info("Document not found in loggingDB:" + trackingId);
                    // The catch below rewraps this not-found error with the
                    // SQLHandler_SelectDocument prefix. Callers therefore see one message shape
                    // for missing rows and for query failures alike.
                    throw new Exception("Document not found in loggingDB");
                }

            }
            catch (Exception ex)
            {
                throw new Exception("Error. SQLHandler_SelectDocument: Exception=" + ex.Message);
            }
        }

        /// <summary>
        /// Only the exact string IN takes the inbound branch. Anything else, including null or
        /// lowercase in, is handled as outbound.
        /// </summary>
        public string SelectDocument(string trackingId, string EAN, string direction)
        {
            Logger.Info(trackingId);
            try
            {
                if (direction == "IN")
                {
                    // An inbound row is addressed to the EAN and has a null or empty
                    // RefTrackingId.
                    var selectedDocument = _context.TblDocuments.FirstOrDefault(d => d.TrackingId == trackingId && d.OriginalTo == EAN && (d.RefTrackingId == null || d.RefTrackingId == ""));
                    if (selectedDocument != null)
                    {
                        return selectedDocument.XmlDocument;
                    }
                    else
                    {
                        throw new Exception("Document not found in loggingDB");
                    }
                }
                else
                {
                    // An outbound row is sent from the EAN and carries a RefTrackingId.
                    var selectedDocument = _context.TblDocuments.FirstOrDefault(d => d.TrackingId == trackingId && d.OriginalFrom == EAN && d.RefTrackingId != null && d.RefTrackingId != "");
                    if (selectedDocument != null)
                    {
                        return selectedDocument.XmlDocument;
                    }
                    else
                    {
                        throw new Exception("Document not found in loggingDB");
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error. SQLHandler_SelectDocument: Exception=" + ex.Message);
            }
        }


        public void InsertIntoLoggingDb(string trackingId, string fromEAN, string toEAN, string docType, string reftrackingId, string errorMessage, bool errorMarkedEntry, string theDocument)
        {
            Logger.Info(trackingId);
            TblDocument document = new TblDocument
            {
                TrackingId = trackingId,
                ReceivedDate = DateTime.Now,
                StateId = 1,
                OriginalFrom = fromEAN,
                OriginalTo = toEAN,
                DocumentType = docType,
                RefTrackingId = reftrackingId,
                ErrorMessage = errorMessage,
                XmlDocument = theDocument
            };

            try
            {
                _context.TblDocuments.Add(document);
                _context.SaveChanges();
            }
            catch (DbUpdateException ex) when (ex.InnerException is SqlException sqlEx)
            {
                // SQL Server errors 2627 and 2601 are unique constraint and unique index
                // violations. The failed Add leaves the entity tracked as Added; without detaching
                // it, the SaveChanges in UpdateDocumentError would retry the insert. A non-empty
                // reftrackingId selects the outbound row.
                if (sqlEx.Number == 2627 || sqlEx.Number == 2601)
                {
                    // Message have already been received in the logging db
                    _context.ChangeTracker.Entries().ToList().ForEach(e => e.State = EntityState.Detached); // Clear the tracked entities
                    UpdateDocumentError(trackingId, errorMessage, !String.IsNullOrEmpty(reftrackingId));
                }
                else
                {
                    // An exception thrown inside a catch clause skips the sibling catch below.
                    // This message therefore reaches the caller unwrapped, and so do errors from
                    // UpdateDocumentError.
                    throw new Exception("InsertIntoNSTSfailed: " + sqlEx.Message);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Could not insert ErrorMarkedEntry in NSTSErrorMarkedEntries: " + ex.Message);
            }
        }

        /// <summary>
        /// Updates the first row with this TrackingId. documentType appears only in the log and
        /// exception text.
        /// </summary>
        public void UpdateDocumentInLoggingDB(string trackingId, string documentType, string refTrackingId)
        {
            Logger.Info($"UpdateDocumentInLoggingDB called with TrackingId: {trackingId}, DocumentType: {documentType}, RefTrackingId: {refTrackingId}");
            var document = _context.TblDocuments.FirstOrDefault(d => d.TrackingId == trackingId);
            if (document != null)
            {
                document.RefTrackingId = refTrackingId;
                _context.SaveChanges();

                Logger.Info("Document with TrackingId: " + trackingId + " updated successfully.");
            }
            else
            {
                Logger.Error($"Document with TrackingId: {trackingId} and DocumentType: {documentType} not found.");
                throw new Exception($"Document with TrackingId: {trackingId} and DocumentType: {documentType} not found.");
            }
        }

        /// <summary>
        /// Only fills an empty ErrorMessage, so the first recorded error wins. If no row is found,
        /// nothing is logged or thrown.
        /// </summary>
        public void UpdateDocumentError(string trackingId, string errorMessage, bool outbound)    
        {
            Logger.Info(trackingId);
            TblDocument document;
            if (outbound)
            {
               document = _context.TblDocuments.FirstOrDefault(d => d.TrackingId == trackingId && !String.IsNullOrEmpty(d.RefTrackingId));
            }
            else
            {
                document = _context.TblDocuments.FirstOrDefault(d => d.TrackingId == trackingId && String.IsNullOrEmpty(d.RefTrackingId));
            }
            
            if (document != null)
            {
                if (String.IsNullOrEmpty(document.ErrorMessage))
                {
                    // The suffix is 45 characters long. Any message over 7955 characters is cut to
                    // 7955 and suffixed, giving exactly 8000: a 9000-character or a 7960-character
                    // trace both end up 8000 long. Shorter messages, and null, are stored as they
                    // are.
                    if (!String.IsNullOrEmpty(errorMessage) && errorMessage.Length > 8000)
                    {
                        document.ErrorMessage = errorMessage.Substring(0, 8000 - " ...to see full stacktrace, see edelivery log".Length) + " ...to see full stacktrace, see edelivery log";
                    }
                    else if (!String.IsNullOrEmpty(errorMessage) && errorMessage.Length > 8000 - " ...to see full stacktrace, see edelivery log".Length)
                    {
                        document.ErrorMessage = errorMessage.Substring(0, 8000 - " ...to see full stacktrace, see edelivery log".Length) + " ...to see full stacktrace, see edelivery log";
                    }
                    else
                    {
                        document.ErrorMessage = errorMessage;
                    }

                    try
                    {
                        _context.SaveChanges();
                        Logger.Info($"ErrorMessage updated for TrackingId: {trackingId} (Outbound: {outbound})");
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"Failed to update ErrorMessage for TrackingId: {trackingId} (Outbound: {outbound}): {ex.Message}");
                        throw;
                    }
                }
                else
                {
                    Logger.Info($"ErrorMessage for TrackingId: {trackingId} (Outbound: {outbound}) was not updated because it is already set.");
                }
            }
        }
    }
}
