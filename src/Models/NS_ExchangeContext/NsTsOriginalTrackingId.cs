/*
 * Links a TrackingId to an OriginalTrackingId, both up to 36 characters.
 */
#nullable disable

namespace GarlaVia.Models.NS_ExchangeContext;

public class NsTsOriginalTrackingId
{
    public byte[] Timestamp { get; set; }

    public string TrackingId { get; set; }

    public string OriginalTrackingId { get; set; }
}
