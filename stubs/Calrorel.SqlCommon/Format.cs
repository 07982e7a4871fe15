// Stand-in for the Format enum of Calrorel.SqlCommon, the maker's SQL helper library, which is not to be had.
// Written from its caller (src/Routes/DB/CrateDBHandler.cs): the text format QueryHandlerTools writes a query result in.
namespace Calrorel.SqlCommon
{
    public enum Format
    {
        CSV,
    }
}
