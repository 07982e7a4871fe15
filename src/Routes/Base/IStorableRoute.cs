/*
 * Declares routes that persist a payload, either synchronously by target name or asynchronously by
 * table name.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using TalroTix.LOT;

namespace TalroTix.Routes.Base
{
    public interface IStorableRoute
    {
        string Name { get; }
        /// <summary>
        /// Fields describe the model's columns and default to null when not given.
        /// </summary>
        void Store(string targetName, string payload, Dictionary<string, ModelProvider.ModelField> fields = null);
        Task StoreAsync(string tableName, string payload, Dictionary<string, ModelProvider.ModelField> fields = null);
    }
}
