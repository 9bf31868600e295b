using System.IO.Ports;

namespace Lorvatec.WeighStation.Adapters.Serial;

/// <summary>
/// Opens a Numato USB relay module on its serial port. The module takes ASCII commands ended by
/// CR (<c>ver</c>, <c>relay on N</c>, <c>relay off N</c>, <c>relay read N</c>), echoes each, and
/// ends every answer with its <c>&gt;</c> prompt.
/// </summary>
/// <remarks>
/// Opening asks the version and reads the wanted relay, so a channel the board does not have is
/// refused at once. Every command has <c>commandTimeout</c> for its answer; a silent board throws
/// <see cref="TimeoutException"/>.
/// </remarks>
public sealed class NumatoRelayBoardFactory : IRelayBoardFactory
{
    private const int BaudRate = 9600;

    public IRelayBoard Open(string portName, int channel, TimeSpan commandTimeout)
    {
        int timeout = Math.Max(1, (int)commandTimeout.TotalMilliseconds);
        var port = new SerialPort(portName, BaudRate, Parity.None, 8, StopBits.One) { ReadTimeout = timeout, WriteTimeout = timeout };
        try
        {
            port.Open();
            var board = new NumatoRelayBoard(port);
            _ = board.Read(channel);
            return board;
        }
        catch
        {
            port.Dispose();
            throw;
        }
    }

    private sealed class NumatoRelayBoard : IRelayBoard
    {
        private readonly SerialPort _port;

        public NumatoRelayBoard(SerialPort port)
        {
            _port = port;
            Version = Ask("ver");
        }

        public string PortName => _port.PortName;

        public string Version { get; }

        public void Set(int channel, bool on) => Ask($"relay {(on ? "on" : "off")} {Index(channel)}");

        public bool Read(int channel) => Ask($"relay read {Index(channel)}") switch
        {
            "on" => true,
            "off" => false,
            var answer => throw new ArgumentOutOfRangeException(nameof(channel), channel, $"The board on {PortName} answers '{answer}' for relay {channel}."),
        };

        public void Dispose() => _port.Dispose();

        /// <summary>Relays 0 to 9 are digits, from 10 on letters: A is 10.</summary>
        private static char Index(int channel) => channel switch
        {
            >= 0 and < 10 => (char)('0' + channel),
            >= 10 and < 32 => (char)('A' + channel - 10),
            _ => throw new ArgumentOutOfRangeException(nameof(channel), channel, "A relay board has relays 0 to 31."),
        };

        /// <summary>Sends one command and returns the first line of its answer after the echo.</summary>
        private string Ask(string command)
        {
            _port.DiscardInBuffer();
            _port.Write(command + "\r");
            string[] lines = _port.ReadTo(">").Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return lines.SkipWhile(line => line == command).FirstOrDefault() ?? "";
        }
    }
}
