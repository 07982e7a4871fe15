namespace TalroTix.Routes.OT
{
    /// <summary>
    /// Allen-Bradley adapter (CIP symbolic read and write over EtherNet/IP). Not finished yet (the
    /// OT issue writes it): every member throws NotImplementedException.
    /// </summary>
    public class AllenBradleyAdapter : IOTAdapter
    {
        public AllenBradleyAdapter(AllenBradleyConfig config, string routeName = "") => throw new NotImplementedException();

        public string ProtocolName => throw new NotImplementedException();
        public bool IsConnected => throw new NotImplementedException();

        public Task<bool> ConnectAsync() => throw new NotImplementedException();
        public Task DisconnectAsync() => throw new NotImplementedException();
        public Task<byte[]> ReadAsync(string address, int length, string addressType) => throw new NotImplementedException();
        public Task WriteAsync(string address, byte[] data, string addressType) => throw new NotImplementedException();
    }
}
