/*
 * Lists the matching methods a filter can use on incoming values.
 */
namespace TalroTix.LOT;

public enum FilterMethod
{
    Regex,
    RegexFirstMatch,
    Substring,
    Exact,
    Contains,
    NumericRange
}
