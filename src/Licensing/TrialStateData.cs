namespace TalroTix.Licensing
{
    /// <summary>
    /// The trial record kept in trial.dat; Hmac covers the other four fields (see TrialStateManager).
    /// </summary>
    internal class TrialStateData
    {
        public DateTime FirstRunUtc { get; set; }
        public double AccumulatedHours { get; set; }
        public DateTime LastCheckUtc { get; set; }
        public int Version { get; set; }
        public string? Hmac { get; set; }
    }
}
