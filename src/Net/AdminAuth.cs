using System.Security.Cryptography;
using System.Text;
using Godot;

namespace QubeQraft.Net;

/// <summary>
/// Hasło admina po stronie serwera. Źródło: zmienna środowiskowa QQ_ADMIN_PASSWORD albo
/// `user://server_admin.cfg` ([admin] password="…"). Bez ustawionego hasła nikt zdalnie nie
/// zostaje adminem (host i tak jest adminem z urzędu) — wbudowanego hasła nie ma.
/// </summary>
public static class AdminAuth
{
    private const string ConfigPath = "user://server_admin.cfg";
    private static string _password;

    public static void InitForServer()
    {
        _password = System.Environment.GetEnvironmentVariable("QQ_ADMIN_PASSWORD");
        if (string.IsNullOrEmpty(_password))
        {
            var cfg = new ConfigFile();
            if (cfg.Load(ConfigPath) == Error.Ok)
                _password = cfg.GetValue("admin", "password", "").AsString();
        }
        if (string.IsNullOrEmpty(_password))
            GD.Print($"Admin: brak hasła (QQ_ADMIN_PASSWORD lub {ConfigPath}) — zdalny admin wyłączony.");
    }

    public static bool Verify(string password)
    {
        if (string.IsNullOrEmpty(_password) || string.IsNullOrEmpty(password)) return false;
        // Porównanie w stałym czasie.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(password), Encoding.UTF8.GetBytes(_password));
    }
}
