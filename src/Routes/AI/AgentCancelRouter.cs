/*
 * Offers a cancel topic to registered agent routes in turn, stopping at the first that handles it.
 */
using TalroTix.Routes.Base;

namespace TalroTix.Routes.AI
{
    public static class AgentCancelRouter
    {
        public static bool TryDeliverCancel(string topic)
        {
            // Topics lacking "/cancel" never reach any route.
            if (!topic.Contains("/cancel")) return false;
            foreach (var kvp in RouteEventController.GetRegisteredRoutes())
            {
                if (kvp.Value is AgentRoute agent && agent.TryHandleCancelTopic(topic))
                    return true;
            }
            return false;
        }
    }
}
