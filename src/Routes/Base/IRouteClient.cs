/*
 * Declares a client that knows the name of its route.
 */
namespace TalroTix.Routes.Base
{
    public interface IRouteClient
    {
        string RouteName { get; }
    }
}
