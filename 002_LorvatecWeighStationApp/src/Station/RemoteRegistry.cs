using Lorvatec.WeighStation.Core.Model;

namespace Lorvatec.WeighStation.App.Station;

/// <summary>
/// Every remote that has pressed on this station since it started, registered or not, so the
/// inventory page can offer a serial to learn.
/// </summary>
/// <remarks>
/// Presses arrive on the listener's thread while the pages read, so both take the lock. Nothing is
/// kept past a restart.
/// </remarks>
public sealed class RemoteRegistry
{
    private readonly Dictionary<string, KnownRemote> _heard = new(StringComparer.OrdinalIgnoreCase);

    public void Record(RemoteTrigger trigger, DateTimeOffset at)
    {
        lock (_heard)
        {
            int presses = _heard.TryGetValue(trigger.SerialNumber, out var known) ? known.Presses : 0;
            _heard[trigger.SerialNumber] = new KnownRemote(trigger.SerialNumber, at, trigger.Button, presses + 1);
        }
    }

    public IReadOnlyList<KnownRemote> All()
    {
        lock (_heard)
        {
            return _heard.Values.ToArray();
        }
    }
}
