using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Lorvatec.WeighStation.Tests.Adapters;

/// <summary>A device on a loopback TcpListener of the test's own, answering one connection at a time.</summary>
internal sealed class TcpPeer : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

    public TcpPeer() => _listener.Start();

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>
    /// Accepts one connection, reads until <paramref name="whole"/> holds or the adapter closes it,
    /// writes <paramref name="answer"/>, closes, and returns what it read.
    /// </summary>
    public async Task<string> AnswerAsync(Func<string, bool> whole, string answer)
    {
        using TcpClient client = await _listener.AcceptTcpClientAsync();
        NetworkStream stream = client.GetStream();
        var received = new StringBuilder();
        var buffer = new byte[1024];
        int read;
        while (!whole(received.ToString()) && (read = await stream.ReadAsync(buffer)) > 0)
        {
            received.Append(Encoding.UTF8.GetString(buffer, 0, read));
        }

        await stream.WriteAsync(Encoding.ASCII.GetBytes(answer));
        return received.ToString();
    }

    public void Dispose() => _listener.Dispose();
}
