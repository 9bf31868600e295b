using Lorvatec.WeighStation.Core.Identity;

namespace Lorvatec.WeighStation.App.Labels;

/// <summary>A group's label shown before it is printed.</summary>
public sealed record LabelPreview(GroupNumber Number, string Zpl, byte[] Png);
