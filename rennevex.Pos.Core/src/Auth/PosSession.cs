namespace rennevex.Pos.Core.Auth;

/// <summary>
/// Сессия POS после входа кассира: куда подключены, под кем, за какой точкой.
/// </summary>
public sealed class PosSession
{
    /// <summary>
    /// Required members must be set at construction; the JSON deserializer in the token store also
    /// fails if they are absent from the file.
    /// </summary>
    public required string ServerUrl { get; set; }
    public required string AccessToken { get; set; }
    public required string RefreshToken { get; set; }
    public string? CashierName { get; set; }
    /// <summary>Название кассы (для шапки интерфейса). Может быть null.</summary>
    public string? StoreName { get; set; }
    public Guid? CashierUserId { get; set; }
    public string[]? Roles { get; set; }
    /// <summary>
    /// Null here means this computer has no saved till, which DeviceRegistration.Evaluate treats as
    /// unregistered.
    /// </summary>
    public Guid? RetailPointId { get; set; }
    public Guid? CashAccountId { get; set; }
    public Guid? AcquiringAccountId { get; set; }
    /// <summary>Когда сессия создана (UTC).</summary>
    public DateTime SavedAt { get; set; } = DateTime.UtcNow;
}
