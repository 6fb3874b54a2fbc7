/*
 * Direction of a message, inbound or outbound, as passed to ChangeDocStatus.
 */
namespace GarlaVia.Enums
{
    public enum MessageDirection
    {
        In,
        Out
    }
}
