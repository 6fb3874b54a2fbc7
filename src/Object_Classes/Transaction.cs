/*
 * Data classes for one ERP request and for the helper calls. Transaction groups database
 * locations, Oxalis login, tracking, the document and its two parties. TrackingInfo and Utility
 * are created with the object, so they exist even when the posted XML leaves them out, while the
 * other parts stay null until supplied. The small request and response types at the end serve the
 * node split and note concatenation helpers.
 */
using System;
using System.Collections.Generic;

namespace GarlaVia
{
    /// <summary>
    /// One request from the ERP: where its databases are, how to log in to Oxalis, and the document
    /// with its parties. Posted as XML and read from TestTransaction.xml.
    /// </summary>
    [Serializable]
    public class Transaction
    {
        /// <summary>
        /// DatabaseInfo, DocumentInfo and both parties have no initializer, so a request that omits
        /// them leaves them null.
        /// </summary>
        public DatabaseInfo DatabaseInfo { get; set; }
        public OxalisInfo OxalisLoginInfo { get; set; }
        public TrackingInfo TrackingInfo { get; set; } = new TrackingInfo();
        public DocumentInfo DocumentInfo { get; set; }
        public PartyInfo Sender { get; set; }
        public PartyInfo Receiver { get; set; }
        public UtilityInfo Utility { get; set; } = new UtilityInfo();
        public string Status { get; set; }
    }

    [Serializable]
    public class DatabaseInfo
    {
        /// <summary>
        /// Three separate stores; the two SQL Server ones are given as server and database names.
        /// </summary>
        public NavisionDBInfo NavisionDBInfo { get; set; }
        public MySQLDBInfo MySQLInfo { get; set; }
        public LoggingDBInfo LoggingDBInfo { get; set; }
        public string CompanyName { get; set; }
    }

    [Serializable]
    public class NavisionDBInfo
    {
        public string SqlServer { get; set; }
        public string Database { get; set; }
    }

    [Serializable]
    public class LoggingDBInfo
    {
        public string SqlServer { get; set; }
        public string Database { get; set; }
    }

    [Serializable]
    public class MySQLDBInfo
    {
        public string MySQLServer { get; set; }
        public string MySQLDatabase { get; set; }
        public string MySQLUsername { get; set; }
        public string MySQLPassword { get; set; }
        /// <summary>
        /// A full connection string, kept beside the separate server, database and login parts.
        /// </summary>
        public string ConnectionString { get; set; }
    }

    [Serializable]
    public class OxalisInfo
    {
        public string OxalisUsername { get; set; }
        public string OxalisPassword { get; set; }
        public string OxalisURL { get; set; }
    }

    [Serializable]
    public class TrackingInfo
    {
        /// <summary>
        /// Both start as empty strings rather than null.
        /// </summary>
        public string ID { get; set; } = "";
        public string RefID { get; set; } = "";
        public bool Sent { get; set; }
        public LoggingDBStatus LoggingDBStatus { get; set; }
    }

    [Serializable]
    public class DocumentInfo
    {
        public string DocumentId { get; set; }
        /// <summary>
        /// A numeric table id kept next to the string document id; MessageInfo carries the same
        /// pair as DocNumber and TableID.
        /// </summary>
        public int TableId { get; set; }
        public string Type { get; set; }
        public string Standard { get; set; }
        public string TypeVersion { get; set; }
        public string Profile { get; set; }
        public string Root { get; set; }
        public string Namespace { get; set; }
        public string Prefix { get; set; }
        public string CustomizationID { get; set; }
        public string Payload { get; set; }
    }

    [Serializable]
    public class PartyInfo
    {
        public string EAN { get; set; }
        public string KeyType { get; set; }
        public string CountryCode { get; set; }
    }

    [Serializable]
    public class UtilityInfo
    {
        public List<MessageInfo> Messages { get; set; } = new List<MessageInfo>();
        public bool GetDocumentsFromList { get; set; }
    }

    [Serializable]
    public class MessageInfo
    {
        public string UUID { get; set; }
        public string Status { get; set; }
        public string DocNumber { get; set; }
        public int TableID { get; set; }
        public bool FailedToUpdate { get; set; }
    }

    /// <summary>
    /// A corrected exchange entry; Sender and Receiver are "scheme:key".
    /// </summary>
    public class Entry
    {
        public string DocumentTypeId { get; set; }
        public string Type { get; set; }
        public string Sender { get; set; }
        public string Receiver { get; set; }
    }

    public class SplitNodeRequest
    {
        public string NodeValue { get; set; }
        public int SplitLength { get; set; }
    }

    public class ConcatNodeRequest
    {
        /// <summary>
        /// Note is nested separately here and in ConcatNodeResponse, so the two are distinct types
        /// with the same shape and can't be assigned to each other.
        /// </summary>
        public class Note
        {
            public string LanguageID { get; set; }
            public string Text { get; set; }
        }

        public class ResultInfo
        {
            public Note Note { get; set; }
        }

        public List<Note> ConcatNotes { get; set; }
        public ResultInfo Result { get; set; }
    }

    public class ConcatNodeResponse
    {
        public class Note
        {
            public string LanguageID { get; set; }
            public string Text { get; set; }
        }

        public string Status { get; set; }
        /// <summary>
        /// Time is an int here, unlike the DateTime Time in NHRResponse.
        /// </summary>
        public int Time { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// XmlSerializer writes this property as a _Note element.
        /// </summary>
        public Note _Note { get; set; }
    }
}
