using rennevex.Pos.Core.Models;
using System.Threading;
using System.Threading.Tasks;

namespace rennevex.Pos.Hardware;

/// <summary>
/// Фискализация чека (ОФД): регистрация продажи у оператора фискальных данных и получение
/// фискального номера + QR.
/// </summary>
public interface IFiscalProvider
{
    /// <summary>
    /// Providers that return false here do not fiscalize anything.
    /// </summary>
    bool Enabled { get; }
    /// <summary>Зарегистрировать продажу в ОФД. <paramref name="sale"/> — модель продажи.</summary>
    Task<FiscalResult> RegisterSaleAsync(object sale, CancellationToken ct = default);
}

/// <summary>Заглушка: фискализации нет.</summary>
public sealed class NullFiscalProvider : IFiscalProvider
{
    public bool Enabled => false;

    /// <summary>
    /// This completes at once with Fiscalized false and every other field null, including Error, so
    /// callers cannot tell it apart from a real failure by the error text.
    /// </summary>
    public Task<FiscalResult> RegisterSaleAsync(object sale, CancellationToken ct = default) =>
        Task.FromResult(new FiscalResult(false, null, null, null));
}

/// <summary>
/// FiscalNumber and QrPayload are only meaningful when Fiscalized is true.
/// </summary>
public sealed record FiscalResult(bool Fiscalized, string? FiscalNumber, string? QrPayload, string? Error);
