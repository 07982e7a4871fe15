using TalroTix.LOT;

namespace TalroTix.Routes.OT
{
    /// <summary>
    /// Siemens S7 route over the SiemensS7Adapter. Not finished yet (the OT issue writes it): the
    /// config parser and the legacy polling throw NotImplementedException.
    /// </summary>
    public class SiemensS7Client : OTRouteBase
    {
        public SiemensS7Client(SiemensS7Config config, string name)
            : base(new SiemensS7Adapter(config, name), name)
        {
        }

        public static SiemensS7Config GetS7Config(RouteProvider route) => throw new NotImplementedException();

        public void StartContinuousPolling(string mappingName, string query, string destinationTopic, int intervalMs) => throw new NotImplementedException();
    }
}
