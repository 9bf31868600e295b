using Lorvatec.WeighStation.App.Projections;
using Lorvatec.WeighStation.Core.Domain;
using Lorvatec.WeighStation.Core.Ports;

namespace Lorvatec.WeighStation.App.Station;

/// <summary>
/// What a print came to: the group, why it failed if it did, and what the printer said after.
/// A failed print may still carry the group, which is then marked printed and can be reprinted.
/// </summary>
public sealed record PrintOutcome(GroupDetail? Group, GroupRejection? Rejection, DeviceHealth? Health = null)
{
    public bool IsAccepted => Rejection is null;
}
