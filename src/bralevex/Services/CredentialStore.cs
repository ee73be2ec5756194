/*
 * Remembers the last login name in a JSON file under the user's roaming application data folder,
 * and keeps the password too only when remember is set, encrypted with Windows DPAPI for the
 * current user. SaveAsync maps the public state onto the private on-disk shape and overwrites the
 * file; LoadAsync reverses this and deletes the file when anything about it cannot be read.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace bralevex.Services
{
    public sealed class CredentialStore
    {
        private readonly string _dir;
        private readonly string _path;

        public CredentialStore()
        {
            _dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "bralevex");
            _path = Path.Combine(_dir, "login.dat");
        }

        /// <summary>
        /// In-memory form handed to and from callers; the password here is plain text.
        /// </summary>
        public sealed class CredentialState
        {
            public string? Username { get; set; }
            public string? Password { get; set; } // 저장할 때(Remember=true)에만 채움
            public bool RememberPassword { get; set; }
        }

        /// <summary>
        /// On-disk form; only the encrypted password, as Base64, is written.
        /// </summary>
        private sealed class Persisted
        {
            public string? Username { get; set; }

            // DPAPI로 보호된 패스워드(Base64)
            public string? PasswordCipherB64 { get; set; }

            public bool RememberPassword { get; set; }
        }

        public async Task SaveAsync(CredentialState state)
        {
            Directory.CreateDirectory(_dir);

            var p = new Persisted
            {
                Username = state.Username?.Trim(),
                RememberPassword = state.RememberPassword
            };

            // With remember off, or a blank password, no cipher is stored, and overwriting the
            // whole file drops any password saved earlier.
            if (state.RememberPassword && !string.IsNullOrWhiteSpace(state.Password))
            {
                // Windows 계정 단위(DPAPI)로 암호화
                var plain = Encoding.UTF8.GetBytes(state.Password);
                // CurrentUser scope means only the same Windows account can decrypt it; on another
                // account Unprotect throws and LoadAsync then deletes the file.
                var cipher = ProtectedData.Protect(plain, optionalEntropy: null, scope: DataProtectionScope.CurrentUser);
                p.PasswordCipherB64 = Convert.ToBase64String(cipher);
            }
            else
            {
                p.PasswordCipherB64 = null;
            }

            var json = JsonSerializer.Serialize(p);
            await File.WriteAllTextAsync(_path, json, Encoding.UTF8);
        }

        public async Task<CredentialState?> LoadAsync()
        {
            try
            {
                if (!File.Exists(_path)) return null;

                var json = await File.ReadAllTextAsync(_path, Encoding.UTF8);
                var p = JsonSerializer.Deserialize<Persisted>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (p == null) return null;

                var state = new CredentialState
                {
                    Username = p.Username,
                    RememberPassword = p.RememberPassword
                };

                if (p.RememberPassword && !string.IsNullOrWhiteSpace(p.PasswordCipherB64))
                {
                    var cipher = Convert.FromBase64String(p.PasswordCipherB64);
                    var plain = ProtectedData.Unprotect(cipher, optionalEntropy: null, scope: DataProtectionScope.CurrentUser);
                    state.Password = Encoding.UTF8.GetString(plain);
                }

                return state;
            }
            catch
            {
                // 파일 깨짐/DPAPI 실패 등 → 깔끔히 무시
                await ClearAsync();
                return null;
            }
        }

        /// <summary>
        /// Runs synchronously and ignores delete errors, returning an already completed task.
        /// </summary>
        public Task ClearAsync()
        {
            try
            {
                if (File.Exists(_path))
                    File.Delete(_path);
            }
            catch { }
            return Task.CompletedTask;
        }
    }
}
