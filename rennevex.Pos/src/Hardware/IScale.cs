namespace rennevex.Pos.Hardware;

/// <summary>Весы: вес в килограммах с устройства или из ручного ввода.</summary>
public interface IScale
{
    string Name { get; }
    Task<decimal> ReadWeightKgAsync(CancellationToken ct = default);
}
