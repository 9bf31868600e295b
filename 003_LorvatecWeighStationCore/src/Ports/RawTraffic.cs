namespace Lorvatec.WeighStation.Core.Ports;

/// <summary>One line of a device's recent traffic, as the technician view lists it.</summary>
public sealed record RawTraffic(DateTimeOffset At, TrafficDirection Direction, string Text);
