using System;
using System.IO;
using AldaNo.Core.Services;

namespace AldaNo.Core.Connectors.KeyStorage
{
    /// <summary>
    /// Stores the install key as base64 text in an owner-only file. This is the store every platform has,
    /// and what the resolver falls back to when the keyring isn't available.
    /// </summary>
    public class FileInstallKeyStore : IInstallKeyStore
    {
        private readonly string _path;
        private readonly DebugLogService? _debugLog;

        public FileInstallKeyStore(string path, DebugLogService? debugLog = null)
        {
            _path = path;
            _debugLog = debugLog;
        }

        public string DisplayName => "key file";

        /// <summary>
        /// The file store is always reported available; whether it actually holds a key is learned
        /// from TryRead.
        /// </summary>
        public KeyStoreAvailability GetAvailability() => KeyStoreAvailability.Available;

        public byte[]? TryRead()
        {
            if (!File.Exists(_path))
            {
                return null;
            }
            // Trimmed so a trailing newline from editing the file by hand doesn't break base64
            // decoding. A malformed file throws FormatException rather than returning null.
            return Convert.FromBase64String(File.ReadAllText(_path).Trim());
        }

        /// <remarks>
        /// Always returns true; a failed write throws instead: this store is the keyring's fallback and
        /// has no store below it to fall back to.
        /// </remarks>
        public bool TryWrite(byte[] key)
        {
            // The file is written before its mode is set, so on Unix it briefly has default
            // permissions.
            File.WriteAllText(_path, Convert.ToBase64String(key));
            // Unix file modes don't apply on Windows; there the file keeps whatever access it
            // inherits.
            if (!OperatingSystem.IsWindows())
            {
                try
                {
                    File.SetUnixFileMode(_path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    _debugLog?.LogWarning("Credentials", "Could not restrict the key file to the owner: " + ex.Message, ex.ToString());
                }
            }
            return true;
        }

        public void Delete()
        {
            try
            {
                if (File.Exists(_path))
                {
                    File.Delete(_path);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _debugLog?.LogError("Credentials", "Could not delete the key file: " + ex.Message, ex.ToString());
            }
        }
    }
}
