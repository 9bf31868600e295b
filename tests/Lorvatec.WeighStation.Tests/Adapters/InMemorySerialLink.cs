/*
 * Stands in for both the serial port factory and the open port, since Open returns the same
 * instance. Bytes pushed by Send queue in an unbounded channel that ReadAsync drains one chunk per
 * call. Each write is recorded in Written and may trigger an immediate reply through Answer.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using Lorvatec.WeighStation.Adapters.Serial;

namespace Lorvatec.WeighStation.Tests.Adapters;

/// <summary>
/// A serial device in memory: the test sends bytes as the device, sees what the adapter wrote,
/// and may answer each write through <see cref="Answer"/>.
/// </summary>
internal sealed class InMemorySerialLink : ISerialLink, ISerialLinkFactory
{
    /// <summary>
    /// Each element is one chunk exactly as it was sent, so one read never merges two Send calls.
    /// </summary>
    private readonly Channel<byte[]> _inbound = Channel.CreateUnbounded<byte[]>();

    public ConcurrentQueue<byte[]> Written { get; } = new();

    public Func<byte[], byte[]?>? Answer { get; init; }

    public string PortName => "memory";

    public ISerialLink Open(SerialSettings settings) => this;

    public void Send(params byte[] bytes) => _inbound.Writer.TryWrite(bytes);

    public async ValueTask<int> ReadAsync(Memory<byte> buffer, TimeSpan timeout, CancellationToken cancellationToken)
    {
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The read gives up after timeout; a cancel caused only by that becomes 0 bytes below,
        // while the caller's own cancel still throws.
        wait.CancelAfter(timeout);
        try
        {
            byte[] chunk = await _inbound.Reader.ReadAsync(wait.Token);
            // The whole chunk is copied, so the buffer must be at least as long as the chunk.
            chunk.CopyTo(buffer);
            return chunk.Length;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return 0;
        }
    }

    public ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken)
    {
        byte[] written = buffer.ToArray();
        Written.Enqueue(written);
        // Answer gets a copy of the written bytes; a null result means no reply is sent.
        if (Answer?.Invoke(written) is { } answer)
        {
            Send(answer);
        }

        return ValueTask.CompletedTask;
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    public static async Task WaitUntilAsync(Func<bool> condition)
    {
        // Polls every 20 ms for at most 200 rounds, about 4 seconds, then asserts, so a condition
        // that never holds fails the test.
        for (int i = 0; i < 200 && !condition(); i++)
        {
            await Task.Delay(20);
        }

        Assert.True(condition());
    }
}
