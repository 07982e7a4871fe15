/*
 * Lists S7 connection types with fixed values from one, so the default zero names none.
 */
namespace TalroTix.Routes.OT;

public enum S7ConnectionType
{
    PG = 1,
    OP = 2,
    S7Basic = 3
}
