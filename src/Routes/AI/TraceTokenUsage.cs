namespace TalroTix.Routes.AI
{
    /// <summary>
    /// Token counts of one LLM call (or of a whole trace). Total is prompt plus completion.
    /// </summary>
    public class TraceTokenUsage
    {
        public int Prompt { get; set; }
        public int Completion { get; set; }
        public int Total { get; set; }
    }
}
