namespace rennevex.Pos.Core.Models;

/// <summary>Статус продажи в очереди исходящих на бэк.</summary>
public enum QueuedSaleStatus
{
    /// <summary>В очереди, ещё не отправлена.</summary>
    Pending = 0,

    /// <summary>Отправлена и принята бэком.</summary>
    Sent = 1,

    /// <summary>Отправка не удалась.</summary>
    Failed = 2,
}
