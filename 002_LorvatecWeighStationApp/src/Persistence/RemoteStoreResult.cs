namespace Lorvatec.WeighStation.App.Persistence;

/// <summary>
/// What <c>IRemoteDefinitionStore.Store</c> did with a definition (ADR 0026).
/// </summary>
public enum RemoteStoreResult
{
    /// <summary>
    /// The definition was transferred and now holds a slot.
    /// </summary>
    Stored,

    /// <summary>
    /// The name is already taken on the hardware. Nothing was transferred — the existing definition
    /// keeps the slot.
    /// </summary>
    NameTaken,

    /// <summary>
    /// No definition or slot matched the request.
    /// </summary>
    NotFound,
}
