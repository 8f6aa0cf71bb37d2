using System.Net.Sockets;

namespace Wot082.Launcher.Core;

/// <summary>Whether a game server answers: a TCP connect within 3 seconds.</summary>
public static class ServerProbe
{
    /// <summary>"host:port"; refused, timed out or malformed is false.</summary>
    public static async Task<bool> IsUpAsync(string address)
    {
        int colon = address.LastIndexOf(':');
        if (colon <= 0 || !int.TryParse(address[(colon + 1)..], out int port) || port is <= 0 or > 65535)
            return false;
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        using var tcp = new TcpClient();
        try
        {
            await tcp.ConnectAsync(address[..colon], port, cts.Token);
            return true;
        }
        catch (Exception e) when (e is SocketException or OperationCanceledException) { return false; }
    }
}
