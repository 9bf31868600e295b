using System.Net.Sockets;
using System.Text;
using Lorvatec.WeighStation.Adapters.Diagnostics;
using Lorvatec.WeighStation.Core.Ports;

namespace Lorvatec.WeighStation.Adapters.Printer;

/// <summary>
/// A label printer taking raw ZPL over TCP (ADR 0010, port 9100). Each label and each host status
/// query goes on a connection of its own, so a printer switched off between labels costs nothing
/// but that label.
/// </summary>
/// <remarks>
/// A print whose connection fails or times out throws IOException, which the station takes as a
/// label not printed. The health comes from the printer's host status (<c>~HS</c>): paper out,
/// paused or head open make it not Healthy.
/// </remarks>
public sealed class ZebraTcpPrinter : ILabelPrinter
{
    /// <summary>How long a connection or the host status may take.</summary>
    private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(2);

    private const byte Stx = 0x02;
    private const byte Etx = 0x03;

    private readonly string _host;
    private readonly int _port;
    private readonly TimeProvider _time;
    private readonly RawTrafficBuffer _traffic;
    private DeviceHealth _health;

    public ZebraTcpPrinter(string sourceId, string host, int port, TimeProvider time, int ringBufferSize = 200)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceId);
        ArgumentException.ThrowIfNullOrWhiteSpace(host);
        ArgumentNullException.ThrowIfNull(time);
        SourceId = sourceId;
        _host = host;
        _port = port;
        _time = time;
        _traffic = new RawTrafficBuffer(ringBufferSize);
        _health = new DeviceHealth(sourceId, DeviceState.Offline, $"Not contacted yet; the printer is at {host}:{port}.", time.GetUtcNow(), null);
    }

    public string SourceId { get; }

    public DeviceHealth Health => Volatile.Read(ref _health);

    public IReadOnlyList<RawTraffic> RecentTraffic => _traffic.Snapshot();

    public async Task PrintAsync(string renderedLabel, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(renderedLabel);
        byte[] label = Encoding.UTF8.GetBytes(renderedLabel);
        await ExchangeAsync("label", async (stream, token) =>
        {
            await stream.WriteAsync(label, token).ConfigureAwait(false);
            _traffic.Add(_time.GetUtcNow(), TrafficDirection.Outbound, $"label, {label.Length} bytes");
            return true;
        }, cancellationToken).ConfigureAwait(false);
        SetHealth(DeviceState.Connected, $"Label taken at {_host}:{_port}.", _time.GetUtcNow());
    }

    /// <summary>Sends <c>~HS</c> and reads the three status strings the printer answers.</summary>
    public async Task<DeviceHealth> CheckHealthAsync(CancellationToken cancellationToken)
    {
        string[][] status = await ExchangeAsync("~HS", async (stream, token) =>
        {
            await stream.WriteAsync("~HS"u8.ToArray(), token).ConfigureAwait(false);
            _traffic.Add(_time.GetUtcNow(), TrafficDirection.Outbound, "~HS");
            var answer = new List<byte>();
            var buffer = new byte[256];
            for (int ends = 0; ends < 3;)
            {
                int read = await stream.ReadAsync(buffer, token).ConfigureAwait(false);
                if (read == 0)
                {
                    throw new IOException($"{_host}:{_port} closed the connection during the host status.");
                }

                answer.AddRange(buffer.AsSpan(0, read));
                ends += buffer.AsSpan(0, read).Count(Etx);
            }

            string text = Encoding.ASCII.GetString([.. answer]);
            _traffic.Add(_time.GetUtcNow(), TrafficDirection.Inbound, text.Replace("\u0002", "<STX>").Replace("\u0003", "<ETX>"));
            return text.Split((char)Etx)
                .Select(part => part[(part.IndexOf((char)Stx) + 1)..].Split(','))
                .ToArray();
        }, cancellationToken).ConfigureAwait(false);

        if (status[0].Length < 3 || status[1].Length < 3)
        {
            SetHealth(DeviceState.Faulted, "The host status cannot be read.", _time.GetUtcNow());
            throw new IOException($"{SourceId}: the host status from {_host}:{_port} cannot be read.");
        }

        var faults = new List<string>();
        if (status[0][1] == "1")
        {
            faults.Add("paper out");
        }

        if (status[0][2] == "1")
        {
            faults.Add("paused");
        }

        if (status[1][2] == "1")
        {
            faults.Add("head open");
        }

        SetHealth(
            faults.Count == 0 ? DeviceState.Healthy : DeviceState.Faulted,
            faults.Count == 0 ? $"Ready at {_host}:{_port}." : $"Printer at {_host}:{_port}: {string.Join(", ", faults)}.",
            _time.GetUtcNow());
        return Health;
    }

    /// <summary>
    /// Opens a connection, runs <paramref name="exchange"/> on it within <see cref="AnswerTimeout"/>
    /// and closes it; a failure, or no answer in that time, is recorded as Unreachable and thrown as
    /// IOException.
    /// </summary>
    private async Task<T> ExchangeAsync<T>(string what, Func<NetworkStream, CancellationToken, Task<T>> exchange, CancellationToken cancellationToken)
    {
        using var timeout = new CancellationTokenSource(AnswerTimeout, _time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(_host, _port, linked.Token).ConfigureAwait(false);
            return await exchange(client.GetStream(), linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            Fail($"{what}: no answer from {_host}:{_port} within {AnswerTimeout.TotalSeconds:0} s.");
            throw new IOException($"{SourceId}: {what} got no answer from {_host}:{_port} within {AnswerTimeout.TotalSeconds:0} s.");
        }
        catch (Exception exception) when (exception is IOException or SocketException)
        {
            Fail($"{what}: {_host}:{_port} cannot be reached: {exception.Message}");
            throw new IOException($"{SourceId}: {_host}:{_port} cannot be reached.", exception);
        }
    }

    private void Fail(string detail)
    {
        SetHealth(DeviceState.Unreachable, detail, Health.LastContact);
        _traffic.Add(_time.GetUtcNow(), TrafficDirection.Outbound, detail);
    }

    private void SetHealth(DeviceState state, string detail, DateTimeOffset? lastContact) =>
        Volatile.Write(ref _health, new DeviceHealth(SourceId, state, detail, _time.GetUtcNow(), lastContact));
}
