/*
 * Declares a private four-member enum inside the partial AgentRoute class.
 */
using TalroTix.Routes.Base;

namespace TalroTix.Routes.AI
{
    public partial class AgentRoute : IEventBasedRoute, IMonitoredRoute, ITriggerableRoute, IStorableRoute
    {
        private enum HubDeployNavKind { Action, Model, Route, Panel }
    }
}
