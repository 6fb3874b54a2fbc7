/*
 * Entity for one row of the error table, keyed by EntryNo. Stacktrace, XmlSbdh and XmlPayload hold
 * raw bytes from image columns, and Direction maps to its column by convention.
 */
using System;

#nullable disable

namespace GarlaVia.Models.NS_ExchangeContext;

public class NsTsOxalisError
{
    public byte[] Timestamp { get; set; }

    public int EntryNo { get; set; }

    public string MessageId { get; set; }

    public string DocumentStatus { get; set; }

    public byte[] Stacktrace { get; set; }

    public byte[] XmlSbdh { get; set; }

    public string Receiver { get; set; }

    public string Sender { get; set; }

    public int Direction { get; set; }

    public string DocumentType { get; set; }

    public DateTime Date { get; set; }

    public byte[] XmlPayload { get; set; }

    public string PresumedId { get; set; }
}
