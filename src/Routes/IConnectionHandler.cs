/*
 * Declares asynchronous connect, connection check, send and disconnect, each returning success
 * where it returns a bool.
 */
using System.Threading.Tasks;

namespace TalroTix.Routes;

public interface IConnectionHandler
{
    Task<bool> ConnectAsync();
    Task<bool> IsConnectedAsync();
    Task<bool> SendDataAsync(object data);
    Task DisconnectAsync();
}
