/*
 * Entity for a processed-message row with the same properties as NsTsOxalisError, keyed by
 * EntryNo. Byte-array fields map to image columns, and Timestamp is the concurrency row version.
 */
using System;

#nullable disable

namespace GarlaVia.Models.NS_ExchangeContext;

public class NsTsOxalisProcessed
{
    public byte[] Timestamp { get; set; }

    public int EntryNo { get; set; }

    public string MessageId { get; set; }

    public string DocumentStatus { get; set; }

    public byte[] Stacktrace { get; set; }

    public byte[] XmlSbdh { get; set; }

    public byte[] XmlPayload { get; set; }

    public string Receiver { get; set; }

    public string Sender { get; set; }

    public int Direction { get; set; }

    public string DocumentType { get; set; }

    public DateTime Date { get; set; }

    public string PresumedId { get; set; }
}
