using System.IO.BACnet;

namespace TalroTix.Routes.OT
{
    /// <summary>
    /// BACnet adapter (BACnet/IP or MS/TP: read and write property, COV subscriptions, alarm
    /// acknowledge). Addresses are "TYPE:instance". Not finished yet (the OT issue writes it):
    /// every member throws NotImplementedException.
    /// </summary>
    public class BACnetAdapter : IOTAdapter
    {
        public BACnetAdapter(BACnetConfig config, string routeName = "") => throw new NotImplementedException();

        public string ProtocolName => throw new NotImplementedException();
        public bool IsConnected => throw new NotImplementedException();

        public Task<bool> ConnectAsync() => throw new NotImplementedException();
        public Task DisconnectAsync() => throw new NotImplementedException();
        public Task<byte[]> ReadAsync(string address, int length, string addressType) => throw new NotImplementedException();
        public Task WriteAsync(string address, byte[] data, string addressType) => throw new NotImplementedException();

        public void ConfigureSubscriptions(List<OTTag> covTags, Action<OTTag, byte[]> onCovData, Action<BacnetEventNotificationData, bool>? onAlarmEvent) => throw new NotImplementedException();

        public Task AcknowledgeAlarmAsync(string address, BacnetEventStates eventState, string ackText) => throw new NotImplementedException();

        public static string FormatObjectType(BacnetObjectTypes objectType) => throw new NotImplementedException();

        public static BacnetEventStates ParseEventState(string eventState) => throw new NotImplementedException();

        /// <summary>Parses "TYPE:instance"; throws ArgumentException on an unparsable address.</summary>
        public static BacnetObjectId ParseObjectId(string address) => throw new NotImplementedException();
    }
}
