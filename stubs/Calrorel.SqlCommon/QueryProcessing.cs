// Stand-in for QueryProcessing of Calrorel.SqlCommon, the maker's SQL helper library, which is not to be had.
// Written from its caller (src/Routes/DB/CrateDBHandler.cs): a handler derives from it and supplies the
// provider's connection and command.
using System.Data.Common;

namespace Calrorel.SqlCommon
{
    public abstract class QueryProcessing
    {
        public abstract DbConnection CreateConnection();

        public abstract DbCommand CreateCommand(string query, DbConnection connection);
    }
}
