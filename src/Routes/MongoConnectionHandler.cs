/*
 * Adapts a MongoDBClient to IConnectionHandler for ConnectionManager: connecting and probing run
 * the client's connection test, and sending stores SQLData items. The _isConnected flag gates
 * probing. ConnectAsync sets or clears it, and a failed probe or DisconnectAsync clears it.
 * Changes are mirrored into the client's Status record, except that a failed probe only clears the
 * flag.
 */
using TalroTix.LOT;
using static TalroTix.LOT.ModelProvider;
using TalroTix.Station;
using TalroTix.Routes.DB;

namespace TalroTix.Routes
{
    /// <summary>
    /// Connection handler for MongoDB database backends.
    /// </summary>
    public class MongoConnectionHandler : IConnectionHandler
    {
        private readonly MongoDBClient _mongoClient;
        private bool _isConnected;

        public MongoConnectionHandler(MongoDBClient mongoClient)
        {
            _mongoClient = mongoClient;
        }

        /// <summary>
        /// Failure is returned as false rather than thrown, so ConnectionManager's failure path
        /// schedules the retry.
        /// </summary>
        public async Task<bool> ConnectAsync()
        {
            try
            {
                await _mongoClient.TestConnectionAsync();
                _isConnected = true;
                _mongoClient.Status.RecordConnected();
                return true;
            }
            catch (Exception ex)
            {
                _isConnected = false;
                _mongoClient.Status.RecordDisconnected();
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                    "Mongo Connection", "Connect", ex.Message).Wait();
                return false;
            }
        }

        /// <summary>
        /// A handler never connected, or already marked down, is reported down without contacting
        /// the server; otherwise each call runs a live test.
        /// </summary>
        public async Task<bool> IsConnectedAsync()
        {
            if (!_isConnected) return false;
            try
            {
                await _mongoClient.TestConnectionAsync();
                _mongoClient.Status.RecordConnected();
                return true;
            }
            catch
            {
                _isConnected = false;
                return false;
            }
        }

        /// <summary>
        /// Passes the table name, payload and fields to StoreAsync. Any other type is logged with
        /// its type name and refused. A store exception is logged and returned as false, which
        /// makes ConnectionManager cache the item.
        /// </summary>
        public async Task<bool> SendDataAsync(object data)
        {
            // Data is an SQLData wrapper
            if (data is SQLData sqlData)
            {
                try
                {
                    // Store data using StoreAsync
                    await _mongoClient.StoreAsync(sqlData.TableName, sqlData.Payload, sqlData.Fields);
                    return true;
                }
                catch (Exception ex)
                {
                    TalroTix.Station.Logger.LogEventAsync(TalroTix.Station.Logger.Level.Error,
                        TalroTix.Station.Logger.Outcome.Fail, "Mongo SendData", "Failure", 
                        $"Failed to store data for collection '{sqlData.TableName}'. Exception: {ex.Message}", ex.ToString()).Wait();
                    return false;
                }
            }
            else
            {
                TalroTix.Station.Logger.LogEventAsync(
                    TalroTix.Station.Logger.Level.Warning,
                    TalroTix.Station.Logger.Outcome.Fail,
                    "Mongo SendData",
                    "Invalid Data",
                    "Invalid data type received. Expected SQLData.",
                    data.GetType().FullName).Wait();
                return false;
            }
        }

        /// <summary>
        /// Only updates local and Status state; nothing is sent to the server.
        /// </summary>
        public async Task DisconnectAsync()
        {
            _isConnected = false;
            _mongoClient.Status.RecordDisconnected();
            await Task.CompletedTask;
        }
    }
}
