/*
 * Entity for one exchange row, keyed by the integer EntryNo. The context maps its properties to
 * space-separated column names and caps string lengths, for example TrackingId at 36 characters.
 */
using System;

#nullable disable

namespace GarlaVia.Models.NS_ExchangeContext;

public class NsTsExchange
{
    /// <summary>
    /// Row version generated by the database; EF Core sends it back on update to detect concurrent
    /// changes, so it is not meant to be set by hand.
    /// </summary>
    public byte[] Timestamp { get; set; }

    public int EntryNo { get; set; }

    public int Status { get; set; }

    public byte ValidationError { get; set; }

    public string TrackingId { get; set; }

    public string ErrorMessage { get; set; }

    public string SenderCertificate { get; set; }

    public string SenderPartyIdentifier { get; set; }

    public string ReceiverPartyIdentifier { get; set; }

    public string NavisionError { get; set; }

    public string Namespace { get; set; }

    public string Root { get; set; }

    public string CustomizationId { get; set; }

    public string SenderPartyIdentifierType { get; set; }

    public string ReceiverPartyIdentifierType { get; set; }

    public DateTime Date { get; set; }

    public DateTime Time { get; set; }

    public string UserId { get; set; }

    public byte SendDocumentResponse { get; set; }

    public string TsStatus { get; set; }

    public int TsTableId { get; set; }

    public string TsDocumentId { get; set; }

    public string StatusChangedBy { get; set; }
}
