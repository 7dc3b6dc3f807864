namespace rennevex.Pos.Core.Models;

/// <summary>Способ оплаты продажи.</summary>
public enum PosPaymentMethod
{
    /// <summary>Наличными.</summary>
    Cash = 0,

    /// <summary>Картой.</summary>
    Card = 1,

    /// <summary>Банковский перевод.</summary>
    BankTransfer = 2,

    /// <summary>Бонусами.</summary>
    Bonus = 3,

    /// <summary>Смешанная оплата.</summary>
    Mixed = 99,
}

/// <summary>Упаковка/способ продажи единицы номенклатуры на кассе.</summary>
public enum PosPackaging
{
    /// <summary>Штуками.</summary>
    Piece = 1,

    /// <summary>Весовой товар (количество = вес с весов).</summary>
    Weight = 2,

    /// <summary>Разливной (розлив: количество = объём налива).</summary>
    Liquid = 3,
}
