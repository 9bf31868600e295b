namespace Lorvatec.WeighStation.Core.Ports;

/// <summary>Whether a traffic entry came from the device or went to it.</summary>
public enum TrafficDirection
{
    Inbound,
    Outbound,
}
