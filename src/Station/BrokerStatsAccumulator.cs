namespace TalroTix.Station
{
    /// <summary>
    /// Broker statistics kept under ConfigPathStats. Not finished yet (the start issue): the members
    /// are declared and throw NotImplementedException.
    /// </summary>
    public static class BrokerStatsAccumulator
    {
        public static Task UpdateDBAsync() => throw new NotImplementedException();
    }
}
