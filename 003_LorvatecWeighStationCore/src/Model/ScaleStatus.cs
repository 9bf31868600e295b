namespace Lorvatec.WeighStation.Core.Model;

/// <summary>What the indicator said about a reading; only <see cref="Stable"/> is weighed.</summary>
public enum ScaleStatus
{
    Stable,
    Unstable,
    Motion,
    Overload,
    DeviceDisconnected,
}
