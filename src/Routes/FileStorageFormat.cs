using System.Collections.Concurrent;
using System.Text.Json;
using TalroTix.LOT;
using TalroTix.Station;
using TalroTix.Events;

namespace TalroTix.Routes
{
    // Define enum for file storage formats
    public enum FileStorageFormat
    {
        /// <summary>
        /// Listed in the order CSV, JSON, so their underlying values are 0 and 1.
        /// </summary>
        CSV,
        JSON
    }
}
