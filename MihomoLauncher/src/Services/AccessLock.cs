using System;
using System.Security.Cryptography;
using System.Text;

namespace MihomoLauncher.Services
{
    /// <summary>
    /// Пароль на опасные действия (правка правил и VPN-слотов). В настройках хранится только
    /// соль и хеш (PBKDF2). Открытый замок закрывается после 10 минут без действий и при
    /// скрытии главного окна.
    /// </summary>
    public static class AccessLock
    {
        private static readonly TimeSpan IdleLimit = TimeSpan.FromMinutes(10);
        private const int Iterations = 100000;
        private static DateTime _openUntilUtc = DateTime.MinValue;

        public static bool HasPassword(AppConfig cfg) => !string.IsNullOrEmpty(cfg?.AccessPasswordHash);

        /// <summary>Open when no password is set, or while a session opened with it lasts.</summary>
        public static bool IsOpen(AppConfig cfg) => !HasPassword(cfg) || DateTime.UtcNow < _openUntilUtc;

        public static bool TryOpen(AppConfig cfg, string password)
        {
            if (HasPassword(cfg) && !Matches(cfg.AccessPasswordHash, password ?? "")) return false;
            _openUntilUtc = DateTime.UtcNow + IdleLimit;
            return true;
        }

        /// <summary>An action in an open session keeps it open for another 10 minutes.</summary>
        public static void Touch()
        {
            if (DateTime.UtcNow < _openUntilUtc) _openUntilUtc = DateTime.UtcNow + IdleLimit;
        }

        public static void Lock() => _openUntilUtc = DateTime.MinValue;

        /// <summary>Stores the hash of a new password; "" removes the password.</summary>
        public static void SetPassword(AppConfig cfg, string password)
        {
            if (string.IsNullOrEmpty(password)) { cfg.AccessPasswordHash = ""; return; }
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            cfg.AccessPasswordHash = Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(Hash(password, salt));
        }

        private static bool Matches(string stored, string password)
        {
            try
            {
                var parts = stored.Split(':');
                byte[] salt = Convert.FromBase64String(parts[0]);
                return CryptographicOperations.FixedTimeEquals(Hash(password, salt), Convert.FromBase64String(parts[1]));
            }
            catch (FormatException) { return false; }
            catch (IndexOutOfRangeException) { return false; }
        }

        private static byte[] Hash(string password, byte[] salt) =>
            Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, Iterations, HashAlgorithmName.SHA256, 32);
    }
}
