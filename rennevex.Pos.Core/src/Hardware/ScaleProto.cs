namespace rennevex.Pos.Core.Hardware;

/// <summary>
/// Протокол обмена с весами.
/// </summary>
public enum ScaleProto
{
    /// <summary>Весы MassaK, кадровый протокол.</summary>
    MassaKFrame,

    /// <summary>Весы MassaK, ASCII-протокол.</summary>
    MassaKAscii,

    /// <summary>Весы CAS.</summary>
    Cas,

    /// <summary>Весы CAS, непрерывная передача: строка веса без запроса 'W'.</summary>
    CasC,
}
