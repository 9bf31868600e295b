using System.IO.Ports;

namespace Lorvatec.WeighStation.Adapters.Serial;

/// <summary>
/// Opens <see cref="ISerialLink"/>s on real ports through System.IO.Ports, 8N1.
/// </summary>
/// <remarks>
/// Port faults surface as the IOException, UnauthorizedAccessException or
/// InvalidOperationException the adapters catch to report and reopen.
/// </remarks>
public sealed class SerialPortLinkFactory : ISerialLinkFactory
{
    public ISerialLink Open(SerialSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var port = new SerialPort(settings.PortName, settings.BaudRate, Parity.None, 8, StopBits.One);
        try
        {
            port.Open();
        }
        catch
        {
            port.Dispose();
            throw;
        }

        return new SerialPortLink(port);
    }

    private sealed class SerialPortLink(SerialPort port) : ISerialLink
    {
        public string PortName => port.PortName;

        /// <summary>
        /// Waits up to <paramref name="timeout"/> for the first bytes and returns what has arrived;
        /// 0 when nothing came, which is silence, not a fault.
        /// </summary>
        public async ValueTask<int> ReadAsync(Memory<byte> buffer, TimeSpan timeout, CancellationToken cancellationToken)
        {
            var chunk = new byte[buffer.Length];
            int read = await Task.Run(() =>
            {
                port.ReadTimeout = Math.Max(1, (int)timeout.TotalMilliseconds);
                try
                {
                    return port.Read(chunk, 0, chunk.Length);
                }
                catch (TimeoutException)
                {
                    return 0;
                }
            }, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            chunk.AsSpan(0, read).CopyTo(buffer.Span);
            return read;
        }

        public async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken) =>
            await port.BaseStream.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);

        public ValueTask DisposeAsync()
        {
            port.Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
