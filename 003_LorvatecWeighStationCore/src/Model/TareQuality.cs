namespace Lorvatec.WeighStation.Core.Model;

/// <summary>Whether a tare was captured from a settled reading or entered by hand.</summary>
public enum TareQuality
{
    Captured,
    Entered,
}
