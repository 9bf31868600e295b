namespace Lorvatec.WeighStation.App.Labels;

/// <summary>A label as the printer gets it, and a picture of it for the screens.</summary>
public sealed record RenderedLabel(string Zpl, byte[] Png);
