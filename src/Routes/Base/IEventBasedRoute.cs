/*
 * Declares event scheduling for monitored routes: events are added, listed and removed by name,
 * run on demand with optional parameters, and the route itself is started and stopped
 * asynchronously.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using TalroTix.Rules;

namespace TalroTix.Routes.Base
{
    public enum EventType
    {
        Scheduled,
        Triggered
    }

    public interface IEventBasedRoute : IMonitoredRoute
    {
        /// <summary>
        /// Parameters may be omitted, in which case null is passed.
        /// </summary>
        Task ExecuteEventAsync(string eventName, Dictionary<string, object> parameters = null);
        IEnumerable<DatabaseEvent> GetEvents();
        void AddEvent(DatabaseEvent dbEvent);
        void RemoveEvent(string eventName);
        Task StartAsync();
        Task StopAsync();
    }
}
