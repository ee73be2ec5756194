/*
 * Stores a user's token state in the application data folder, encrypted with Windows DPAPI for the
 * current user, next to a plain-text device id file. SaveAsync and LoadAsync both fill a blank
 * DeviceId through GetOrCreateDeviceIdAsync, so one id is created and then reused. LoadAsync
 * treats any read, decrypt or parse failure as no state and deletes the token file through
 * ClearAsync.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace bralevex.Services
{
    public sealed class TokenStore
    {
        private readonly string _dir;
        private readonly string _tokenPath;
        private readonly string _devicePath;

        public TokenStore()
        {
            _dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "bralevex");

            _tokenPath = Path.Combine(_dir, "tokens.dat");
            _devicePath = Path.Combine(_dir, "device.txt");
        }

        public async Task<string> GetOrCreateDeviceIdAsync()
        {
            Directory.CreateDirectory(_dir);

            if (File.Exists(_devicePath))
            {
                var existing = (await File.ReadAllTextAsync(_devicePath)).Trim();
                // A file that exists but holds only whitespace counts as absent and is overwritten
                // with a fresh GUID.
                if (!string.IsNullOrWhiteSpace(existing))
                    return existing;
            }

            var newId = Guid.NewGuid().ToString();
            await File.WriteAllTextAsync(_devicePath, newId);
            return newId;
        }

        public async Task SaveAsync(TokenState state)
        {
            // The folder is needed for the final write even when DeviceId is already set and
            // GetOrCreateDeviceIdAsync is skipped.
            Directory.CreateDirectory(_dir);

            // Always persist a stable deviceId.
            if (string.IsNullOrWhiteSpace(state.DeviceId))
                state.DeviceId = await GetOrCreateDeviceIdAsync();

            var json = JsonSerializer.Serialize(state);
            var bytes = Encoding.UTF8.GetBytes(json);

            // With no extra entropy, any process running as the same Windows user can decrypt the
            // file.
            var protectedBytes = ProtectedData.Protect(
                bytes,
                optionalEntropy: null,
                scope: DataProtectionScope.CurrentUser);

            await File.WriteAllBytesAsync(_tokenPath, protectedBytes);
        }

        public async Task<TokenState?> LoadAsync()
        {
            try
            {
                if (!File.Exists(_tokenPath))
                    return null;

                var protectedBytes = await File.ReadAllBytesAsync(_tokenPath);

                var bytes = ProtectedData.Unprotect(
                    protectedBytes,
                    optionalEntropy: null,
                    scope: DataProtectionScope.CurrentUser);

                var json = Encoding.UTF8.GetString(bytes);

                // Case-insensitive matching also reads PascalCase names written by the default
                // options in SaveAsync; a JSON literal null gives a null state.
                var state = JsonSerializer.Deserialize<TokenState>(
                    json,
                    new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });

                // Backfill deviceId for old token files
                if (state is not null && string.IsNullOrWhiteSpace(state.DeviceId))
                    state.DeviceId = await GetOrCreateDeviceIdAsync();

                return state;
            }
            catch
            {
                // The unreadable file is deleted, so the caller gets the same null as when no file
                // exists.
                await ClearAsync();
                return null;
            }
        }

        public Task ClearAsync()
        {
            // Delete errors are swallowed, so this never throws; only the token file is removed
            // and the device id is kept.
            try { if (File.Exists(_tokenPath)) File.Delete(_tokenPath); } catch { }
            return Task.CompletedTask;
        }

        public sealed class TokenState
        {
            public string? AccessToken { get; set; }
            public DateTime? AccessExpireAtUtc { get; set; }

            public string? RefreshToken { get; set; }
            public DateTime? RefreshExpireAtUtc { get; set; }

            public string? DeviceId { get; set; }
        }
    }
}
