using System.Collections.Generic;

namespace TalroTix.Routes.Base
{
    /// <summary>
    /// The HTTP request an event of a REST route sends; values may hold {parameter} placeholders.
    /// </summary>
    public class RestApiEventConfig
    {
        public string Method { get; set; }
        public string Endpoint { get; set; }
        public string Body { get; set; }
        public string ContentType { get; set; }
        public Dictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();
    }
}
