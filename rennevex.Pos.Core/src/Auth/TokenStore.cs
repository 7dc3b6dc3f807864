using System.Text.Json;

namespace rennevex.Pos.Core.Auth;

/// <summary>
/// Хранилище сессии. <see cref="FileTokenStore"/> пишет сессию в JSON-файл;
/// <c>Protect</c>/<c>Unprotect</c> — точки расширения для защиты содержимого
/// в подклассах. Вне Windows файлу выставляются права только владельца (0600).
/// </summary>
public interface ITokenStore
{
    void Save(PosSession session);
    PosSession? Load();
    void Clear();
}

public class FileTokenStore : ITokenStore
{
    private readonly string _path;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public FileTokenStore(string path) => _path = path;

    public static string DefaultPath()
    {
        // CreateDirectory does nothing when the folder already exists, so calling this on every
        // start is harmless.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "food-market-pos");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "session.json");
    }

    public void Save(PosSession session)
    {
        var json = JsonSerializer.Serialize(session, JsonOptions);
        // The file is written before the mode is changed, so a newly created file briefly has the
        // default permissions.
        File.WriteAllText(_path, Protect(json));
        // файл сессии доступен только владельцу
        if (!System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(
                System.Runtime.InteropServices.OSPlatform.Windows))
        {
            // Failure to set the mode is ignored and the session stays saved with whatever
            // permissions the file system gives.
            try { File.SetUnixFileMode(_path, UnixFileMode.UserRead | UnixFileMode.UserWrite); }
            catch { /* файловая система без прав unix */ }
        }
    }

    public PosSession? Load()
    {
        if (!File.Exists(_path)) return null;
        // A corrupt or unreadable file, or one Unprotect cannot reverse, is treated as no session,
        // so the user simply signs in again.
        try { return JsonSerializer.Deserialize<PosSession>(Unprotect(File.ReadAllText(_path)), JsonOptions); }
        catch { return null; }
    }

    public void Clear() { try { if (File.Exists(_path)) File.Delete(_path); } catch { /* ignore */ } }

    /// <summary>Базовый класс — passthrough; подкласс может защищать содержимое.</summary>
    protected virtual string Protect(string plain) => plain;
    /// <summary>
    /// Override both methods together: Load passes the file contents through Unprotect, which must
    /// invert Protect.
    /// </summary>
    protected virtual string Unprotect(string stored) => stored;
}

/// <summary>In-memory store — для тестов.</summary>
public sealed class InMemoryTokenStore : ITokenStore
{
    private PosSession? _session;
    public void Save(PosSession session) => _session = session;
    public PosSession? Load() => _session;
    public void Clear() => _session = null;
}
