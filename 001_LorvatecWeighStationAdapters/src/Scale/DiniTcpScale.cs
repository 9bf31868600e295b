using System.Globalization;
using System.Net.Sockets;
using System.Text;
using Lorvatec.WeighStation.Adapters.Diagnostics;
using Lorvatec.WeighStation.Core.Model;
using Lorvatec.WeighStation.Core.Ports;

namespace Lorvatec.WeighStation.Adapters.Scale;

/// <summary>
/// The indicator behind its TCP module (ADR 0032, port 8081), polled: each command is one line
/// ended by CR LF and its answer one line ended by CR LF, such as <c>ST,GS,412.5,kg</c> or
/// <c>US,NT,380.0,PT,32.5,kg</c>; a PID answer carries the alibi reference as one more field.
/// </summary>
/// <remarks>
/// The connection is opened on first use and, after any failure or once the module closed it, again
/// at the next command, so an answer that came late is never read as the next command's. One command at a time: the live
/// poll and a capture share the line. An answer that cannot be read, or none within
/// <see cref="AnswerTimeout"/>, throws IOException or TimeoutException, which the callers take as
/// a silent scale.
/// </remarks>
public sealed class DiniTcpScale : IScale, IDisposable
{
    /// <summary>How long a connection or an answer may take before the scale counts as silent.</summary>
    private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(2);

    private readonly string _host;
    private readonly int _port;
    private readonly string _prefix;
    private readonly bool _alibiMemory;
    private readonly TimeProvider _time;
    private readonly RawTrafficBuffer _traffic;
    private readonly SemaphoreSlim _line = new(1, 1);
    private TcpClient? _client;
    private StreamReader? _reader;
    private DeviceHealth _health;

    /// <param name="address">Sent in front of each command when not null: the indicator's address on its line.</param>
    /// <param name="alibiMemory">True when captures are stored in the indicator's alibi memory (PID).</param>
    public DiniTcpScale(string sourceId, string host, int port, string? address, bool alibiMemory, TimeProvider time, int ringBufferSize = 2000)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceId);
        ArgumentException.ThrowIfNullOrWhiteSpace(host);
        ArgumentNullException.ThrowIfNull(time);
        SourceId = sourceId;
        _host = host;
        _port = port;
        _prefix = address ?? string.Empty;
        _alibiMemory = alibiMemory;
        _time = time;
        _traffic = new RawTrafficBuffer(ringBufferSize);
        _health = new DeviceHealth(sourceId, DeviceState.Offline, $"Not contacted yet; the indicator is at {host}:{port}.", time.GetUtcNow(), null, IsRequired: true);
    }

    public string SourceId { get; }

    public DeviceHealth Health => Volatile.Read(ref _health);

    public IReadOnlyList<RawTraffic> RecentTraffic => _traffic.Snapshot();

    public Task<WeightSample> ReadAsync(CancellationToken cancellationToken) =>
        AskAsync("REXT", Parse, cancellationToken);

    /// <summary>With alibi memory a PID, which stores a stable reading and returns its reference; else a REXT.</summary>
    public Task<WeightSample> CaptureAsync(CancellationToken cancellationToken) =>
        AskAsync(_alibiMemory ? "PID" : "REXT", Parse, cancellationToken);

    public Task<bool> ClearTareAsync(CancellationToken cancellationToken) =>
        AskAsync("CLEAR", (answer, _) => answer.Trim() == "OK", cancellationToken);

    public void Dispose()
    {
        Disconnect();
        _line.Dispose();
    }

    /// <summary>
    /// Reads an answer: fields split on the comma, status <c>ST</c>, <c>US</c> or <c>OL</c>, then
    /// <c>GS</c> and the gross, or <c>NT</c> and the net with <c>PT</c> and the indicator's tare,
    /// then the unit and, from a PID, the alibi reference.
    /// </summary>
    /// <exception cref="FormatException">The answer is none of these.</exception>
    private static WeightSample Parse(string answer, DateTimeOffset at)
    {
        string[] fields = answer.Split(',', StringSplitOptions.TrimEntries);
        ScaleStatus status = fields[0] switch
        {
            "ST" => ScaleStatus.Stable,
            "US" => ScaleStatus.Unstable,
            "OL" => ScaleStatus.Overload,
            _ => throw new FormatException($"'{fields[0]}' is no status."),
        };

        int unit;
        decimal tare = 0m;
        decimal weight;
        WeightOrigin origin;
        if (fields.Length is 4 or 5 && fields[1] == "GS")
        {
            weight = Number(fields[2]);
            origin = WeightOrigin.Gross;
            unit = 3;
        }
        else if (fields.Length is 6 or 7 && fields[1] == "NT" && fields[3] == "PT")
        {
            tare = Number(fields[4]);
            weight = Number(fields[2]) + tare;
            origin = WeightOrigin.Net;
            unit = 5;
        }
        else
        {
            throw new FormatException("The fields are neither GS nor NT with PT.");
        }

        string? alibiReference = fields.Length > unit + 1 ? fields[unit + 1] : null;
        return new WeightSample(weight, tare, fields[unit], status, origin, alibiReference, at, answer);
    }

    /// <summary>Every character but digits, '.' and '-' is dropped before the number is read.</summary>
    private static decimal Number(string field) =>
        decimal.Parse(
            string.Concat(field.Where(c => char.IsAsciiDigit(c) || c is '.' or '-')),
            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture);

    private async Task<T> AskAsync<T>(string command, Func<string, DateTimeOffset, T> read, CancellationToken cancellationToken)
    {
        string sent = _prefix + command;
        await _line.WaitAsync(cancellationToken).ConfigureAwait(false);
        using var timeout = new CancellationTokenSource(AnswerTimeout, _time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        try
        {
            // A connection the module closed while idle is opened again rather than failing this command.
            if (_client is { } open && open.Client.Poll(0, SelectMode.SelectRead) && open.Available == 0)
            {
                Disconnect();
            }

            if (_client is null)
            {
                var client = new TcpClient();
                _client = client;
                await client.ConnectAsync(_host, _port, linked.Token).ConfigureAwait(false);
                _reader = new StreamReader(client.GetStream(), Encoding.ASCII);
                _traffic.Add(_time.GetUtcNow(), TrafficDirection.Outbound, $"connected to {_host}:{_port}");
            }

            await _client.GetStream().WriteAsync(Encoding.ASCII.GetBytes(sent + "\r\n"), linked.Token).ConfigureAwait(false);
            _traffic.Add(_time.GetUtcNow(), TrafficDirection.Outbound, sent);
            string answer = await _reader!.ReadLineAsync(linked.Token).ConfigureAwait(false)
                ?? throw new IOException($"{_host}:{_port} closed the connection.");
            DateTimeOffset now = _time.GetUtcNow();
            _traffic.Add(now, TrafficDirection.Inbound, answer);
            T result = read(answer, now);
            SetHealth(DeviceState.Healthy, $"Indicator at {_host}:{_port}, alibi memory {(_alibiMemory ? "on" : "off")}.", now);
            return result;
        }
        catch (FormatException exception)
        {
            Fail(DeviceState.Faulted, $"The answer to {sent} cannot be read: {exception.Message}");
            throw new IOException($"{SourceId}: the answer to {sent} cannot be read.", exception);
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            Fail(DeviceState.Unreachable, $"No answer to {sent} from {_host}:{_port} within {AnswerTimeout.TotalSeconds:0} s.");
            throw new TimeoutException($"{SourceId}: no answer to {sent} within {AnswerTimeout.TotalSeconds:0} s.");
        }
        catch (Exception exception) when (exception is IOException or SocketException)
        {
            Fail(DeviceState.Unreachable, $"{_host}:{_port} cannot be reached: {exception.Message}");
            throw new IOException($"{SourceId}: {_host}:{_port} cannot be reached.", exception);
        }
        catch (OperationCanceledException)
        {
            Disconnect();
            throw;
        }
        finally
        {
            _line.Release();
        }
    }

    private void Fail(DeviceState state, string detail)
    {
        Disconnect();
        SetHealth(state, detail, Health.LastContact);
        _traffic.Add(_time.GetUtcNow(), TrafficDirection.Inbound, detail);
    }

    private void Disconnect()
    {
        _reader?.Dispose();
        _client?.Dispose();
        _reader = null;
        _client = null;
    }

    private void SetHealth(DeviceState state, string detail, DateTimeOffset? lastContact) =>
        Volatile.Write(ref _health, new DeviceHealth(SourceId, state, detail, _time.GetUtcNow(), lastContact, IsRequired: true));
}
