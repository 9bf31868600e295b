using Lorvatec.WeighStation.Core.Ports;

namespace Lorvatec.WeighStation.Adapters.Diagnostics;

/// <summary>
/// A device's recent traffic for the technician view: the newest <c>capacity</c> entries, oldest
/// dropped first.
/// </summary>
/// <remarks>
/// The listen loop writes while the view reads from request threads, so every access takes the
/// lock and a snapshot is a copy.
/// </remarks>
public sealed class RawTrafficBuffer
{
    private readonly Queue<RawTraffic> _entries = new();
    private readonly int _capacity;

    public RawTrafficBuffer(int capacity)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        _capacity = capacity;
    }

    public void Add(DateTimeOffset at, TrafficDirection direction, string text)
    {
        lock (_entries)
        {
            if (_entries.Count == _capacity)
            {
                _entries.Dequeue();
            }

            _entries.Enqueue(new RawTraffic(at, direction, text));
        }
    }

    /// <summary>The entries held now, oldest first.</summary>
    public IReadOnlyList<RawTraffic> Snapshot()
    {
        lock (_entries)
        {
            return _entries.ToArray();
        }
    }
}
