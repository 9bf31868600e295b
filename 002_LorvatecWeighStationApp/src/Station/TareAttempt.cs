using Lorvatec.WeighStation.Core.Domain;
using Lorvatec.WeighStation.Core.Model;

namespace Lorvatec.WeighStation.App.Station;

/// <summary>The tare a request came to, or why none was taken; exactly one of the two is set.</summary>
public sealed record TareAttempt(TareContext? Tare, GroupRejection? Failure);
