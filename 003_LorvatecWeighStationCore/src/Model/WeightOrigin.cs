namespace Lorvatec.WeighStation.Core.Model;

/// <summary>Whether a weight is the gross, a net under the indicator's tare, or typed in.</summary>
public enum WeightOrigin
{
    Gross,
    Net,
    Manual,
}
