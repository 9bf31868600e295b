/*
 * Declares the serial abstractions: a two-way byte link with timed async reads and async writes,
 * created by a factory from settings, and a relay board with per-channel switching and reading,
 * created by its own factory. The link is async-disposable and the board is disposable.
 */
namespace Lorvatec.WeighStation.Adapters.Serial;

/// <summary>
/// Bidirektionale serielle Anbindung.
/// </summary>
public interface ISerialLink : IAsyncDisposable
{
    string PortName { get; }

    /// <returns>Gelesene Byte-Anzahl.</returns>
    ValueTask<int> ReadAsync(Memory<byte> buffer, TimeSpan timeout, CancellationToken cancellationToken);

    ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken);
}

public interface ISerialLinkFactory
{
    ISerialLink Open(SerialSettings settings);
}

/// <summary>Relaisplatine an einem seriellen Port.</summary>
public interface IRelayBoard : IDisposable
{
    string PortName { get; }

    string Version { get; }

    void Set(int channel, bool on);

    bool Read(int channel);
}

public interface IRelayBoardFactory
{
    /// <summary>
    /// The board is opened with a port, a channel and a per-command timeout.
    /// </summary>
    IRelayBoard Open(string portName, int channel, TimeSpan commandTimeout);
}
