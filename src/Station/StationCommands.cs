namespace TalroTix.Station
{
    /// <summary>
    /// Start-up argument handling. Not finished yet (the start issue): Main is declared and throws
    /// NotImplementedException.
    /// </summary>
    public static class StationCommands
    {
        public static void Main(string[] args, bool isTerminal) => throw new NotImplementedException();
    }
}
