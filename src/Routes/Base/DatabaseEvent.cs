using System.Collections.Generic;

namespace TalroTix.Routes.Base
{
    /// <summary>
    /// One event of a route, built from an ADD MAPPING block: what to run (Query), when (Schedule
    /// for scheduled events, SourceTopic for triggered ones) and where the result goes.
    /// </summary>
    public class DatabaseEvent
    {
        public string Name { get; set; }
        public string Query { get; set; }
        public string SourceTopic { get; set; }
        public string DestinationTopic { get; set; }

        /// <summary>
        /// The topic the event fills with its result, which is its destination topic.
        /// </summary>
        public string Topic => DestinationTopic;

        public EventType Type { get; set; }
        public string Schedule { get; set; }

        /// <summary>
        /// The mapping's settings (e.g. method, endpoint, body, headers), by name.
        /// </summary>
        public Dictionary<string, string> Parameters { get; set; } = new Dictionary<string, string>();

        public EmailEventConfig EmailConfig { get; set; }
        public RestApiEventConfig RestApiConfig { get; set; }
        public DirectionType Direction { get; set; }
    }
}
