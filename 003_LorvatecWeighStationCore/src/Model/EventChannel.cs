namespace Lorvatec.WeighStation.Core.Model;

/// <summary>The channel a <see cref="PublishedEvent"/> travels on.</summary>
public enum EventChannel
{
    Weighing,
    Trigger,
}
