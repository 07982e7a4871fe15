using System;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace TalroTix.Helpers
{
    public static class Helpers
    {
        public static bool isIPAdress(string ip)
        {
            return !string.IsNullOrWhiteSpace(ip) && IPAddress.TryParse(ip, out _);
        }

        public static bool IsGuid(string value)
        {
            return Guid.TryParse(value, out _);
        }

        /// <summary>
        /// True when the topic matches the MQTT topic filter: '+' stands for one whole level,
        /// '#' (last level only) for that level's parent and every level below it.
        /// </summary>
        public static bool IsAllowedTopic(string filter, string topic)
        {
            if (string.IsNullOrEmpty(filter) || topic == null)
                return false;

            var filterLevels = filter.Split('/');
            var topicLevels = topic.Split('/');

            for (int i = 0; i < filterLevels.Length; i++)
            {
                if (filterLevels[i] == "#")
                    return i == filterLevels.Length - 1;
                if (i >= topicLevels.Length)
                    return false;
                if (filterLevels[i] != "+" && filterLevels[i] != topicLevels[i])
                    return false;
            }
            return filterLevels.Length == topicLevels.Length;
        }

        /// <summary>
        /// Compiles an MQTT topic filter with '+' and '#' into a Regex that matches the same topics as IsAllowedTopic.
        /// </summary>
        public static Regex CompileMqttWildcard(string filter)
        {
            var levels = filter.Split('/');
            var sb = new StringBuilder("^");
            for (int i = 0; i < levels.Length; i++)
            {
                if (levels[i] == "#" && i == levels.Length - 1)
                {
                    sb.Append(i == 0 ? ".*" : "(/.*)?");
                    break;
                }
                if (i > 0)
                    sb.Append('/');
                sb.Append(levels[i] == "+" ? "[^/]*" : Regex.Escape(levels[i]));
            }
            sb.Append('$');
            return new Regex(sb.ToString(), RegexOptions.Compiled);
        }
    }
}
