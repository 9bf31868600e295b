namespace Lorvatec.WeighStation.Core.Model;

/// <summary>Whether a recorded lift counts, or was withdrawn and counts towards nothing.</summary>
public enum WeighingState
{
    Accepted,
    Discarded,
}
