using TalroTix.LOT;

namespace TalroTix.Routes.AI
{
    /// <summary>
    /// A route that runs on a schedule and publishes to one topic.
    /// </summary>
    public class TimeBasedRoute : RouteProvider
    {
        public string? Topic { get; set; }
    }
}
