/*
 * Result holders for rule handling: TryParseRule fills ParseResultRule with the parsed header or
 * error messages, and CheckForConflicts fills ConflictResult with name clashes.
 */
namespace TalroTix.Rules
{
    public class ParseResultRule
    {
        public bool Success { get; set; }
        public TalroTix.LOT.RuleProvider ParsedRule { get; set; }
        public List<string> Errors { get; set; } = new List<string>();
    }

    public class ConflictResult
    {
        public bool Success { get; set; }
        public List<string> Errors { get; set; } = new List<string>();
    }
}
