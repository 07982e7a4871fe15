/*
 * Lists the kinds of definitions a parser can recognise, including Unknown.
 */
namespace TalroTix.LOT;

public enum ParseType
{
    Rule,
    Action,
    Model,
    Unknown,
    Route
}
