using TalroTix.LOT;

namespace TalroTix.Routes.AI
{
    /// <summary>
    /// A route bound to one database table.
    /// </summary>
    public class DatabaseRouteProvider : RouteProvider
    {
        public string? Schema { get; set; }
        public string? TableName { get; set; }
    }
}
