using System.Collections.Generic;
using static TalroTix.LOT.ModelProvider;

namespace TalroTix.Routes
{
    /// <summary>
    /// A record queued in the ConnectionManager for a SQL or MongoDB route: the table (or
    /// collection), the payload and the model fields that describe it.
    /// </summary>
    public class SQLData
    {
        public string TableName { get; set; }
        public string Payload { get; set; }
        public Dictionary<string, ModelField> Fields { get; set; }
    }
}
