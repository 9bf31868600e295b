/*
 * Holds one decoded Easywave telegram: its kind, an optional trigger, hex text and raw button
 * byte.
 */
using Lorvatec.WeighStation.Core.Model;

namespace Lorvatec.WeighStation.Adapters.Trigger;

public sealed record EasywaveTelegram(EasywaveTelegramKind Kind, RemoteTrigger? Trigger, string Hex, byte RawButtonByte);
