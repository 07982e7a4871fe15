/*
 * Declares a route that answers a model and table query with a string.
 */
using System.Threading.Tasks;

namespace TalroTix.Routes.Base
{
    public interface IQueryableRoute
    {
        string Name { get; }
        Task<string> QueryDataAsync(string modelName, string tableName, string whereClause);
    }
}
