/*
 * Lists the BACnet transports: IP or MS/TP.
 */
namespace TalroTix.Routes.OT;

public enum BACnetTransport
{
    IP,
    MSTP
}
