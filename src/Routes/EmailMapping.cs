using System.Collections.Generic;

namespace TalroTix.Routes
{
    /// <summary>
    /// Settings for one notification e-mail; all text properties stay null until set.
    /// </summary>
    public class EmailEventConfig
    {
        // Name of the email
        public string? Name { get; set; }

        // Path to the Email .html template
        public string? TemplatePath { get; set; }
        public string? Subject { get; set; }
        public string? Recipient { get; set; }
        // Embedded resources
        public List<string>? EmbeddedResources { get; set; } = new List<string>();
    }
}
