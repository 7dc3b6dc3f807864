using rennevex.Pos.Core.Models;

namespace rennevex.Pos.Core.Logic;

/// <summary>Снимок корзины чека: строки и скидка на чек.</summary>
public sealed record CartSnapshot(IReadOnlyList<CartLine> Lines, decimal CartDiscount);
