/*
 * Adapts an SQLClient to IConnectionHandler for ConnectionManager. It stores only SQLData items,
 * as the Mongo handler does, but takes its connection state straight from the boolean returned by
 * the client's TestConnectionAsync.
 */
using TalroTix.LOT;
using static TalroTix.LOT.ModelProvider;
using TalroTix.Station;
using TalroTix.Routes.DB;

namespace TalroTix.Routes
{
    /// <summary>
    /// Connection handler for SQL database backends served by a <see cref="SQLClient"/>.
    /// </summary>
    public class SQLConnectionHandler : IConnectionHandler
    {
        private readonly SQLClient _sqlClient;
        private bool _isConnected;
        private Dictionary<string, ModelField>? _currentModelFields;
        private string _currentTableName = "default_table";

        public SQLConnectionHandler(SQLClient sqlClient)
        {
            _sqlClient = sqlClient;
        }

        public async Task<bool> ConnectAsync()
        {
            // The test's result becomes the cached flag; an exception from it propagates to the
            // caller, where ConnectionManager's catch counts it as a failed attempt.
            _isConnected = await _sqlClient.TestConnectionAsync();
            return _isConnected;
        }

        public async Task<bool> IsConnectedAsync()
        {
            if (!_isConnected) return false;
            // Each probe re-tests and overwrites the flag, so one false result keeps the handler
            // down until ConnectAsync succeeds again.
            _isConnected = await _sqlClient.TestConnectionAsync();
            return _isConnected;
        }

        /// <summary>
        /// Only SQLData is stored. A store exception is logged with its full text and returned as
        /// false, and any other type is refused after its type name is logged.
        /// </summary>
        public async Task<bool> SendDataAsync(object data)
        {
            // Data is an SQLData object
            if (data is SQLData sqlData)
            {
                try
                {
                    // Store data using StoreAsync
                    await _sqlClient.StoreAsync(sqlData.TableName, sqlData.Payload, sqlData.Fields);
                    return true;
                }
                catch (Exception ex)
                {
                    TalroTix.Station.Logger.LogEventAsync(TalroTix.Station.Logger.Level.Error,
                        TalroTix.Station.Logger.Outcome.Fail, "SQL SendData", "Failure", 
                        $"Failed to store data for table '{sqlData.TableName}'. Exception: {ex.Message}", ex.ToString()).Wait();
                    return false;
                }
            }
            else
            {
                TalroTix.Station.Logger.LogEventAsync(
                    TalroTix.Station.Logger.Level.Warning,
                    TalroTix.Station.Logger.Outcome.Fail,
                    "SQL SendData",
                    "Invalid Data",
                    "Invalid data type received. Expected SQLData.",
                    data.GetType().FullName).Wait();
                return false;
            }
        }

        /// <summary>
        /// Only clears the flag; no call is made to the client.
        /// </summary>
        public async Task DisconnectAsync()
        {
            _isConnected = false;
            await Task.CompletedTask;
        }
    }
}
