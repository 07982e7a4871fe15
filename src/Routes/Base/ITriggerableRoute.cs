/*
 * Declares a route that is triggered by a topic, payload and mapping name.
 */
using System.Threading.Tasks;

namespace TalroTix.Routes.Base
{
    public interface ITriggerableRoute
    {
        Task TriggerAsync(string topic, string payload, string mappingName);
    }
}
