namespace rennevex.Shared.Mobile.V1;

/// <summary>Маршруты общего контракта мобильных клиентов и кассы.</summary>
public static class MobileContract
{
    public const string GetMe = "/api/me";
}
