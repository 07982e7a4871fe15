using TalroTix.LOT;

namespace TalroTix.Routes.OT
{
    /// <summary>
    /// OMRON FINS route over the FinsAdapter. Not finished yet (the OT issue writes it): the
    /// config parser and the legacy polling throw NotImplementedException.
    /// </summary>
    public class FinsClient : OTRouteBase
    {
        public FinsClient(FinsConfig config, string name)
            : base(new FinsAdapter(config, name), name)
        {
        }

        public static FinsConfig GetFinsConfig(RouteProvider route) => throw new NotImplementedException();

        public void StartContinuousPolling(string mappingName, string query, string destinationTopic, int intervalMs) => throw new NotImplementedException();
    }
}
