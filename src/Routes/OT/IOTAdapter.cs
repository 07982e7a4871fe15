using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TalroTix.Routes.OT
{
    /// <summary>
    /// Common surface for the protocol adapters. Addresses and address types are strings, so each
    /// adapter decides how to parse them.
    /// </summary>
    public interface IOTAdapter
    {
        Task<byte[]> ReadAsync(string address, int length, string addressType);
        Task WriteAsync(string address, byte[] data, string addressType);
        Task<bool> ConnectAsync();
        Task DisconnectAsync();
        bool IsConnected { get; }
        string ProtocolName { get; }

        /// <summary>
        /// Performs multiple read operations. Individual items that fail due to connection
        /// errors propagate to the caller; items that fail for other reasons have their
        /// result slot set to null.
        /// </summary>
        public async Task<byte[][]> ReadManyAsync(IReadOnlyList<(string Address, int Length, string AddressType)> reads)
        {
            // The result array always has one slot per request, in request order, so slot i
            // answers reads[i]. An empty list returns an empty array without calling ReadAsync.
            var results = new byte[reads.Count][];
            for (int i = 0; i < reads.Count; i++)
            {
                var (addr, len, type) = reads[i];
                try
                {
                    // Items are awaited one after another, never in parallel, so an adapter that
                    // serializes access sees one request at a time.
                    results[i] = await ReadAsync(addr, len, type);
                }
                catch (Exception ex) when (!OTRouteBase.IsConnectionError(ex))
                {
                    // Non-connection error: mark this slot and continue so remaining
                    // items are still attempted. Connection errors propagate up so
                    // the engine can apply its retry/backoff logic.
                    results[i] = null;
                }
            }
            return results;
        }
    }
}
