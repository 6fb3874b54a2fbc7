/*
 * Row of the error-marked table, keyed by TrackingId, with row-version Timestamp.
 */
#nullable disable

namespace GarlaVia.Models.NS_ExchangeContext;

public class NsTsErrorMarkedEntry
{
    public byte[] Timestamp { get; set; }

    public string TrackingId { get; set; }

    public byte ErrorMarkedEntry { get; set; }
}
