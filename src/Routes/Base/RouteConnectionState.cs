namespace TalroTix.Routes.Base
{
    /// <summary>
    /// Represents the connection state of a route
    /// </summary>
    public enum RouteConnectionState
    {
        /// <summary>
        /// Route is not connected to its external service
        /// </summary>
        Disconnected,
        
        /// <summary>
        /// Route is attempting to establish a connection
        /// </summary>
        Connecting,
        
        /// <summary>
        /// Route is successfully connected
        /// </summary>
        Connected,
        
        /// <summary>
        /// Route lost connection and is attempting to reconnect
        /// </summary>
        Reconnecting
    }

    /// <summary>
    /// Represents the overall health status of a route based on connectivity and operations
    /// </summary>
    public enum RouteHealthStatus
    {
        /// <summary>
        /// Everything working optimally - connected with zero failures/timeouts
        /// </summary>
        Green,
        
        /// <summary>
        /// Some failures occurred but service is still recoverable
        /// </summary>
        Yellow,
        
        /// <summary>
        /// Critical issues - disconnected or service unavailable
        /// </summary>
        Red
    }
}
