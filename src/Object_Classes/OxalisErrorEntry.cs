/*
 * Two plain data holders with no behaviour of their own. One pairs a message UUID with an error
 * message. The other carries a logged message's parties, numeric direction, status, stack trace,
 * SBDH and payload as raw bytes, document type and date.
 */
using System;
using GarlaVia.Enums;

#nullable disable

namespace GarlaVia.Object_Classes
{
    public class OxalisErrorEntry
    {
        public string messageUuid { get; set; }
        public string errorMsg { get; set; }
    }
    public class OxalisErrorLogEntry
    {
        public int EntryNo { get; set; }
        public string Receiver { get; set; }
        public string Sender { get; set; }
        public int Direction { get; set; }
        public string MessageID { get; set; }
        public string DocumentStatus { get; set; }
        public byte[] Stacktrace { get; set; }
        public byte[] XmlSBDH { get; set; }
        public byte[] XmlPayload { get; set; }
        public string DocumentType { get; set; }
        public DateTime Date { get; set; }
        public string PresumedId { get; set; }
    }
}
