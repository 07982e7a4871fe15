using System.Collections.Generic;

namespace TalroTix.Commands
{
    /// <summary>
    /// Outcome of a dispatched command: what the handler did, and what the feedback shows.
    /// </summary>
    public class CommandResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public List<string> Errors { get; set; } = new List<string>();
        public List<string> Warnings { get; set; } = new List<string>();
        public string EntityType { get; set; }
        public string EntityName { get; set; }
        /// <summary>Source text by 1-based line number, for the error excerpt in the feedback.</summary>
        public Dictionary<int, string> SourceLines { get; set; }
        public int? ErrorLine { get; set; }
        public int? ErrorColumn { get; set; }
    }
}
