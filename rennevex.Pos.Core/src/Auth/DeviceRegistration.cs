namespace rennevex.Pos.Core.Auth;

/// <summary>
/// Решение о переходе в POS-оболочку при входе кассира. Кассовый компьютер
/// регистрируется один раз: сохранённая на машине касса не переопределяется
/// кассой кассира.
/// </summary>
/// <remarks>
/// Регистрирует компьютер только администратор; кассир на незарегистрированном
/// компьютере получает отказ.
/// </remarks>
public static class DeviceRegistration
{
    public enum Decision
    {
        /// <summary>Касса зарегистрирована (для администратора — любая) — войти в оболочку.</summary>
        Proceed,
        /// <summary>Компьютер не зарегистрирован, кассир — администратор: окно выбора кассы.</summary>
        NeedSelection,
        /// <summary>Компьютер не зарегистрирован, кассир — не администратор: отказ.</summary>
        NotRegistered,
        /// <summary>Касса компьютера не из числа назначенных кассиру: отказ.</summary>
        NotAssigned,
    }

    /// <summary>
    /// Чистое решение: есть ли сохранённый на компьютере retailPointId
    /// (<paramref name="devicePoint"/>), права администратора кассира и список
    /// его назначенных касс.
    /// </summary>
    public static Decision Evaluate(
        Guid? devicePoint, bool canManagePoints, IReadOnlyCollection<Guid> assignedPoints)
    {
        // With no till saved on the computer only an administrator may continue, and only by
        // choosing one; the cashier's assigned tills are not consulted here.
        if (devicePoint is null)
            return canManagePoints ? Decision.NeedSelection : Decision.NotRegistered;
        // An administrator proceeds on any registered computer even if that till is not in the
        // administrator's own assigned list.
        if (canManagePoints)
            return Decision.Proceed;   // зарегистрированный компьютер — общий, для администратора приоритет
        // An empty assigned list always yields NotAssigned for a non-administrator.
        return assignedPoints.Contains(devicePoint.Value) ? Decision.Proceed : Decision.NotAssigned;
    }
}
