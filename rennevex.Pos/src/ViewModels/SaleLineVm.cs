using CommunityToolkit.Mvvm.ComponentModel;
using rennevex.Pos.Core.Models;

namespace rennevex.Pos.ViewModels;

/// <summary>Строка чека на экране продажи; <see cref="Model"/> — строка корзины за ней.</summary>
public partial class SaleLineVm : ObservableObject
{
    public Guid ProductId { get; init; }
    public string Name { get; init; } = "";
    public string Unit { get; init; } = "шт";
    public decimal Price { get; init; }
    public decimal Discount { get; init; }
    public bool IsWeighed { get; init; }
    public CartLine? Model { get; init; }

    /// <summary>Поставщик; пока сервер его не присылает — вместо него показывается цена за единицу.</summary>
    public string? Vendor { get; init; }
    public bool ShowVendor => !string.IsNullOrEmpty(Vendor);
    public string Sku => $"{Price:N0} ₸/{Unit}";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LineTotal))]
    private decimal _quantity;

    [ObservableProperty]
    private string? _stockWarning;

    /// <summary>Как <see cref="CartLine.LineTotal"/>: цена × количество − скидка, не меньше нуля.</summary>
    public decimal LineTotal => Math.Max(0m, decimal.Round(Price * Quantity, 2) - Discount);
}
