using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using AldaNo.Core.Connectors.KeyStorage;
using AldaNo.Core.Services;

namespace AldaNo.Core.Connectors;

/// <summary>
/// Credential service that uses file-based storage with encryption.
/// For Windows, uses DPAPI. For Linux/macOS, stores encrypted with AES using a per-installation key.
/// Credentials persist across app restarts.
/// </summary>
public class FileCredentialService : ICredentialService
{
    private readonly ILogger<FileCredentialService> _logger;
    private readonly string _credentialFilePath;
    private readonly byte[] _entropy;
    private readonly CredentialKeyResolver _keyResolver;
    private readonly CredentialStoreNotices? _notices;
    private readonly DebugLogService? _debugLog;
    /// <summary>
    /// Keyed by the caller's credential key. Loading replaces the whole dictionary, and a reset
    /// empties it.
    /// </summary>
    private Dictionary<string, CredentialEntry> _credentials = new();
    private byte[]? _installKey;
    /// <summary>
    /// Set only when the file could neither be read nor moved aside. While set, every save throws;
    /// only ResetAll clears it.
    /// </summary>
    private string? _saveBlockedReason;

    /// <summary>
    /// Suffix appended to a credentials file that couldn't be read when the app starts.
    /// </summary>
    internal const string DamagedSuffix = ".damaged-";

    /// <summary>
    /// Envelope marker for values encrypted with AES-256-GCM. The marker carries no
    /// key material — the key resolver resolves the key (keyring, key file, or a
    /// newly generated one). Values without the marker are the legacy CBC envelope.
    /// </summary>
    private const string GcmPrefix = "gcm1:";

    public FileCredentialService(
        ILogger<FileCredentialService> logger,
        DebugLogService? debugLog = null,
        IInstallKeyStore? keyring = null,
        CredentialStoreNotices? notices = null,
        string? appDataPathOverride = null)
    {
        _logger = logger;
        _debugLog = debugLog;
        _notices = notices;

        var appDataPath = appDataPathOverride ?? GetAppDataPath();
        Directory.CreateDirectory(appDataPath);

        _credentialFilePath = Path.Combine(appDataPath, "credentials.dat");
        _keyResolver = new CredentialKeyResolver(
            new FileInstallKeyStore(Path.Combine(appDataPath, "credentials.key"), debugLog),
            keyring,
            Path.Combine(appDataPath, "credentials.keyring"),
            debugLog);

        // Entropy for Windows DPAPI
        _entropy = Encoding.UTF8.GetBytes(Environment.MachineName + "AldaNo");

        // Loading must come first. Migration and key resolution both inspect the loaded entries.
        LoadCredentials();
        MigrateLegacyEntries();
    }

    /// <summary>
    /// Re-encrypts legacy AES-envelope values with the authenticated-encryption
    /// envelope so the key file (or keyring) a machine owns gates them. Entries
    /// whose legacy key derivation no longer works are left untouched.
    /// </summary>
    private void MigrateLegacyEntries()
    {
        // Windows stores credentials with DPAPI; there is nothing to migrate.
        if (OperatingSystem.IsWindows()) return;

        // Non-Windows: migrate all unmigrated entries in one batch (CBC → GCM).
        var migrated = 0;
        // Iterates a copy so entries can be replaced inside the loop.
        foreach (var (key, entry) in _credentials.ToList())
        {
            // An empty secret does not carry the marker either. It fails legacy decoding and stays
            // empty; DecryptString maps it back to an empty string.
            if (entry.EncryptedSecret.StartsWith(GcmPrefix, StringComparison.Ordinal)) continue;
            try
            {
                // Entries that can't be decrypted with the legacy key throw and are skipped.
                var plainText = AesDecryptLegacy(entry.EncryptedSecret);
                _credentials[key] = new CredentialEntry
                {
                    Username = entry.Username,
                    EncryptedSecret = AesGcmEncrypt(plainText)
                };
                migrated++;
            }
            catch (Exception ex)
            {
                // The entry stays in its legacy form, so each startup tries it again.
                _logger.LogWarning(ex, "Could not migrate legacy credential entry {Key}", key);
            }
        }

        // The file is rewritten only when at least one entry changed.
        if (migrated > 0)
        {
            // A blocked store loaded no entries, so nothing migrates and this save cannot hit the
            // block.
            SaveCredentials();
            _logger.LogInformation(
                "Migrated {Count} credential(s) to authenticated encryption", migrated);
        }
    }

    /// <inheritdoc />
    public void SaveCredential(string key, string username, string secret)
    {
        try
        {
            // The entry is replaced in memory before writing. If the write throws, reads still
            // return the new value until the next start.
            _credentials[key] = new CredentialEntry
            {
                Username = username,
                EncryptedSecret = EncryptString(secret)
            };
            SaveCredentials();
            _logger.LogDebug("Saved credential for key: {Key}", key);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save credential for key: {Key}", key);
            // Rethrown so callers see a blocked or failed save.
            throw;
        }
    }

    /// <inheritdoc />
    public (string Username, string Secret)? GetCredential(string key)
    {
        if (_credentials.TryGetValue(key, out var entry))
        {
            try
            {
                var secret = DecryptString(entry.EncryptedSecret);
                return (entry.Username, secret);
            }
            catch (Exception ex)
            {
                // A value that no longer decrypts is reported as absent, the same as an unknown
                // key.
                _logger.LogWarning(ex, "Failed to decrypt credential for key: {Key}", key);
                return null;
            }
        }
        return null;
    }

    /// <summary>
    /// Describes where the credential encryption key lives, for the Settings → Security page.
    /// </summary>
    public string KeyLocation => _keyResolver.Location;

    /// <summary>
    /// Credentials files that couldn't be read at startup and were set aside.
    /// </summary>
    public IReadOnlyList<string> DamagedBackups
    {
        get
        {
            var directory = Path.GetDirectoryName(_credentialFilePath)!;
            var prefix = Path.GetFileName(_credentialFilePath) + DamagedSuffix;
            if (!Directory.Exists(directory))
            {
                return [];
            }

            // Ordinal order is chronological here, because the stamps are fixed-width
            // yyyyMMdd-HHmmss. A "-2" sibling sorts right after its base name.
            return Directory.GetFiles(directory, $"{prefix}*")
                .OrderBy(f => f, StringComparer.Ordinal)
                .ToList();
        }
    }

    /// <summary>
    /// Forgets every saved credential, the state blocking saves, and the encryption
    /// keys the key resolver holds. The next credential save generates a fresh key.
    /// </summary>
    public void ResetAll() => ResetAll(deleteDamagedBackups: false);

    /// <summary>
    /// Like <see cref="ResetAll()"/>, optionally deleting credentials files that
    /// couldn't be read at startup.
    /// </summary>
    public void ResetAll(bool deleteDamagedBackups)
    {
        _credentials.Clear();
        // Dropping the cached key makes the next save resolve or create a key again.
        _installKey = null;

        try
        {
            if (File.Exists(_credentialFilePath))
            {
                // If this throws, entries and the cached key are already cleared. Stored keys and
                // the save block stay as they were.
                File.Delete(_credentialFilePath);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _debugLog?.LogError("Credentials", "Could not delete the saved credentials file: " + ex.Message, ex.ToString());
            throw;
        }

        // The save block is lifted only once the unreadable file is gone, so a new save cannot
        // overwrite it.
        _keyResolver.DeleteAllKeys();
        _saveBlockedReason = null;

        if (deleteDamagedBackups)
        {
            foreach (var backup in DamagedBackups)
            {
                try
                {
                    // A backup that cannot be deleted is logged and skipped; the rest are still
                    // attempted.
                    File.Delete(backup);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    _debugLog?.LogError(
                        "Credentials",
                        "Could not delete the credentials backup " + Path.GetFileName(backup) + ": " + ex.Message,
                        ex.ToString());
                }
            }
        }

        _notices?.Clear();
        _debugLog?.LogInfo("Credentials", "Saved credentials were reset; a new key will be created on the next save", null);
    }

    /// <inheritdoc />
    public void DeleteCredential(string key)
    {
        if (_credentials.Remove(key))
        {
            SaveCredentials();
            _logger.LogDebug("Deleted credential for key: {Key}", key);
        }
    }

    private void LoadCredentials()
    {
        try
        {
            if (File.Exists(_credentialFilePath))
            {
                var json = File.ReadAllText(_credentialFilePath);
                // A JSON "null" document deserializes to null and becomes an empty store.
                _credentials = JsonSerializer.Deserialize<Dictionary<string, CredentialEntry>>(json)
                    ?? new Dictionary<string, CredentialEntry>();
            }
        }
        catch (Exception ex)
        {
            // Any read or parse failure starts the session with no credentials.
            _credentials = new Dictionary<string, CredentialEntry>();
            SetAsideUnreadableFile(ex);
        }
    }

    /// <summary>
    /// Moves an unreadable credentials file aside instead of overwriting it the next
    /// time a credential is saved.
    /// </summary>
    private void SetAsideUnreadableFile(Exception readError)
    {
        _logger.LogError(readError, "Failed to load credentials file");

        // Local time with one-second resolution. A clash in the same second appends "-2", "-3" and
        // so on, re-reading the clock each time.
        var backupPath = $"{_credentialFilePath}{DamagedSuffix}{DateTime.Now:yyyyMMdd-HHmmss}";
        for (var attempt = 2; File.Exists(backupPath); attempt++)
        {
            backupPath = $"{_credentialFilePath}{DamagedSuffix}{DateTime.Now:yyyyMMdd-HHmmss}-{attempt}";
        }

        try
        {
            // If the move fails, the catch blocks saving rather than risk replacing the original.
            File.Move(_credentialFilePath, backupPath);
            var backupName = Path.GetFileName(backupPath);
            _debugLog?.LogError(
                "Credentials",
                "Saved credentials couldn't be read; the file was kept as " + backupName + ": " + readError.Message,
                readError.ToString());
            _notices?.Report(
                "Your saved credentials couldn't be read, so AldaNo started without them. " +
                "The unreadable file was kept as " + backupName + ". Enter your passwords and keys again, " +
                "or use Reset Saved Credentials in Settings → Security.");
        }
        catch (Exception moveError)
        {
            // The file could not be set aside either; refuse to save so the unreadable
            // original is not replaced by a fresh, nearly empty one.
            _saveBlockedReason =
                "Your saved credentials file couldn't be read or set aside, so new credentials aren't saved " +
                "(that would overwrite it). Use Reset Saved Credentials in Settings → Security.";
            _debugLog?.LogError(
                "Credentials",
                "Saved credentials couldn't be read, and the file couldn't be moved aside (" + moveError.Message +
                "); saving is blocked: " + readError.Message,
                readError.ToString() + Environment.NewLine + moveError.ToString());
            _notices?.Report(_saveBlockedReason);
        }
    }

    private void SaveCredentials()
    {
        if (_saveBlockedReason is not null)
        {
            throw new InvalidOperationException(_saveBlockedReason);
        }

        // Written to a side file, then moved over the real one, so an interrupted write leaves the
        // previous file whole.
        var tempPath = _credentialFilePath + ".tmp";
        try
        {
            var json = JsonSerializer.Serialize(_credentials, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(tempPath, json);
            // Permissions are narrowed before the move, so the final name never appears with wider
            // access.
            RestrictToOwner(tempPath);
            File.Move(tempPath, _credentialFilePath, overwrite: true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save credentials file");
            _debugLog?.LogError("Credentials", "Saving credentials failed: " + ex.Message, ex.ToString());
            try
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch (Exception deleteError) when (deleteError is IOException or UnauthorizedAccessException)
            {
                _debugLog?.LogError("Credentials", "Could not remove the temporary credentials file: " + deleteError.Message, deleteError.ToString());
            }
            // The temp file is removed before rethrowing, so callers still see the original
            // failure.
            throw;
        }
    }

    // --- Encryption ---

    /// <summary>
    /// Windows: DPAPI (CurrentUser scope, bound to the user account).
    /// Non-Windows: authenticated AES-GCM — the per-installation key gates
    /// decryption, so the credential file alone is not decryptable.
    /// </summary>
    private string EncryptString(string plainText)
    {
        // Empty or null secrets are stored unencrypted as "", and DecryptString returns "" for
        // them.
        if (string.IsNullOrEmpty(plainText))
            return "";

        var data = Encoding.UTF8.GetBytes(plainText);

        if (OperatingSystem.IsWindows())
        {
            // The entropy includes the machine name. After a rename, Unprotect fails and
            // GetCredential returns null.
            var encrypted = ProtectedData.Protect(data, _entropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encrypted);
        }

        // Linux/macOS — authenticated AES-GCM under the install key.
        return AesGcmEncrypt(plainText);
    }

    private string DecryptString(string encryptedText)
    {
        if (string.IsNullOrEmpty(encryptedText))
            return "";

        if (OperatingSystem.IsWindows())
        {
            var encrypted = Convert.FromBase64String(encryptedText);
            var decrypted = ProtectedData.Unprotect(encrypted, _entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(decrypted);
        }

        // Linux/macOS — legacy (non-marker) envelopes use the old CBC key.
        if (!encryptedText.StartsWith(GcmPrefix, StringComparison.Ordinal))
            return AesDecryptLegacy(encryptedText);

        return AesGcmDecrypt(encryptedText);
    }

    /// <summary>
    /// Resolves the per-installation key through the resolver and caches it.
    /// </summary>
    private byte[] GetOrCreateInstallKey()
    {
        // Only a successful resolution is cached; a failure is retried on the next call.
        if (_installKey is not null)
        {
            return _installKey;
        }

        try
        {
            // Tells the resolver whether stored values already depend on an existing key.
            var hasMarkedEntries = _credentials.Values.Any(e => e.EncryptedSecret.StartsWith(GcmPrefix, StringComparison.Ordinal));
            _installKey = _keyResolver.Resolve(hasMarkedEntries);
            return _installKey;
        }
        catch (CredentialKeyUnavailableException ex)
        {
            // The user is notified, then the exception propagates to the encrypt or decrypt
            // caller.
            _notices?.Report(ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Restricts the temp credentials file to the owning user on non-Windows platforms.
    /// </summary>
    private static void RestrictToOwner(string path)
    {
        if (OperatingSystem.IsWindows())
            return; // DPAPI handles ACLs

        try
        {
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch
        {
            // Best effort — on filesystems without Unix modes the credential
            // file still won't decrypt without the install key.
        }
    }

    private string AesGcmEncrypt(string plainText)
    {
        var key = GetOrCreateInstallKey();
        // A fresh random 12-byte nonce for every value, so one key never reuses a nonce across
        // saves.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var plain = Encoding.UTF8.GetBytes(plainText);
        var cipher = new byte[plain.Length];
        var tag = new byte[16];

        using var gcm = new AesGcm(key, tagSizeInBytes: 16);
        gcm.Encrypt(nonce, plain, cipher, tag);

        // Envelope: marker | base64(nonce || tag || ciphertext)
        var blob = new byte[nonce.Length + tag.Length + cipher.Length];
        // Layout is nonce (12 bytes), tag (16), then ciphertext. A 10-byte secret makes a 38-byte
        // blob: 52 base64 characters after the 5-character marker.
        nonce.CopyTo(blob, 0);
        tag.CopyTo(blob, nonce.Length);
        cipher.CopyTo(blob, nonce.Length + tag.Length);

        return GcmPrefix + Convert.ToBase64String(blob);
    }

    private string AesGcmDecrypt(string encryptedText)
    {
        // A blob shorter than 28 bytes throws here, before any key is resolved.
        var blob = Convert.FromBase64String(encryptedText[GcmPrefix.Length..]);
        var nonce = blob.AsSpan(0, 12);
        var tag = blob.AsSpan(12, 16);
        var cipher = blob.AsSpan(28);
        var plain = new byte[cipher.Length];

        var key = GetOrCreateInstallKey();
        using var gcm = new AesGcm(key, tagSizeInBytes: 16);
        // A wrong key also throws here, so the entry reads as absent.
        gcm.Decrypt(nonce, cipher, tag, plain); // throws CryptographicException on tampering

        return Encoding.UTF8.GetString(plain);
    }

    /// <summary>Legacy CBC+HMAC-less envelope, kept only to read old entries.</summary>
    private string AesDecryptLegacy(string encryptedText)
    {
        var fullData = Convert.FromBase64String(encryptedText);

        using var aes = Aes.Create();
        aes.Key = DeriveKey();

        var iv = new byte[16];
        // The first 16 bytes are the IV. Input shorter than that throws, which migration treats as
        // not migratable.
        Array.Copy(fullData, 0, iv, 0, 16);
        aes.IV = iv;

        var encryptedData = new byte[fullData.Length - 16];
        Array.Copy(fullData, 16, encryptedData, 0, encryptedData.Length);

        using var decryptor = aes.CreateDecryptor();
        var decrypted = decryptor.TransformFinalBlock(encryptedData, 0, encryptedData.Length);
        return Encoding.UTF8.GetString(decrypted);
    }

    private byte[] DeriveKey()
    {
        // Depends on machine and user name. Renaming either makes legacy values undecryptable, so
        // they are skipped during migration.
        var material = Environment.MachineName + ":" + Environment.UserName + ":AldaNo";
        return SHA256.HashData(Encoding.UTF8.GetBytes(material));
    }

    private static string GetAppDataPath()
    {
        string basePath;

        if (OperatingSystem.IsWindows())
        {
            // The roaming application-data folder for the current user.
            basePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        }
        else
        {
            // ~/.config on Unix
            basePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".config");
        }

        return Path.Combine(basePath, "AldaNo");
    }

    /// <summary>
    /// Serialized as-is into the JSON file; only the secret is encrypted.
    /// </summary>
    private class CredentialEntry
    {
        public string Username { get; set; } = "";
        public string EncryptedSecret { get; set; } = "";
    }
}
