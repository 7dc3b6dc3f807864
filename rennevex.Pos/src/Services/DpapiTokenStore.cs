using rennevex.Pos.Core.Auth;
using System;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace rennevex.Pos.Services;

/// <summary>
/// Refresh-токен, зашифрованный ключом текущего пользователя Windows (DPAPI): файл нельзя
/// прочитать на другой учётке/машине.</summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiTokenStore(string path) : FileTokenStore(path)
{
    /// <summary>Энтропия — не секрет, а привязка к назначению. Менять нельзя — иначе ранее
    /// сохранённые токены перестанут расшифровываться.</summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("food-market-pos/v1");

    /// <summary>
    /// The result is Base64 text so the base FileTokenStore can write it as a string. It can only
    /// be decrypted by the same Windows user with the same Entropy.
    /// </summary>
    protected override string Protect(string plain) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.CurrentUser));

    /// <summary>
    /// Throws if the data came from another user or machine, or if the Entropy differs.
    /// </summary>
    protected override string Unprotect(string stored) =>
        Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), Entropy, DataProtectionScope.CurrentUser));
}
