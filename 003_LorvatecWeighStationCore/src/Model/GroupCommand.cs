namespace Lorvatec.WeighStation.Core.Model;

/// <summary>
/// What may be asked of a group; each one is checked against <see cref="Domain.GroupTransitions"/>.
/// </summary>
public enum GroupCommand
{
    BindRemote,
    CaptureTare,
    SetContainerCount,
    RecordWeighing,
    DiscardWeighing,
    CorrectTare,
    Pause,
    Resume,
    MarkOrphaned,
    StartReview,
    Close,
    PrintLabel,
    Export,
    Complete,
    Discard,
}
