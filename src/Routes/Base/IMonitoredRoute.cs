/*
 * Declares the name and status that every monitored route exposes.
 */
using TalroTix.Rules;

namespace TalroTix.Routes.Base
{
    public interface IMonitoredRoute
    {
        string Name { get; }
        RouteStatus Status { get; }
    }
}
