/*
 * Lists the data directions a route can handle: in, out or both.
 */
namespace TalroTix.Routes;

public enum DirectionType
{
    In,
    Out,
    Both
}
