namespace Lorvatec.WeighStation.Core.Ports;

/// <summary>What an input event carries: a scanned code or a remote's press.</summary>
public enum InputKind
{
    Scan,
    Trigger,
}
