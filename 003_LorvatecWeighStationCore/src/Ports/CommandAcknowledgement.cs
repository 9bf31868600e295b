namespace Lorvatec.WeighStation.Core.Ports;

/// <summary>What a command input tells the operator about the code just scanned.</summary>
public enum CommandAcknowledgement
{
    Accepted,
    Refused,
}
