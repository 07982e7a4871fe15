/*
 * Holds one named mapping from a source topic to a destination topic and endpoint, with a
 * direction and free-form string settings.
 */
using System.Collections.Generic;

namespace TalroTix.Routes
{
    public class TopicMapping
    {
        public string Name { get; set; }
        public string SourceTopic { get; set; }
        public string DestinationTopic { get; set; }
        /// <summary>
        /// Unless set, direction is Both, and Settings starts as an empty dictionary rather than
        /// null.
        /// </summary>
        public DirectionType Direction { get; set; } = DirectionType.Both;
        public Dictionary<string, string> Settings { get; set; } = new Dictionary<string, string>();
        public string DestinationEndpoint { get; set; }
    }
}
