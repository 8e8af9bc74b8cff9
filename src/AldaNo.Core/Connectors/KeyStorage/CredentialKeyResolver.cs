using System;
using System.IO;
using System.Security.Cryptography;
using AldaNo.Core.Services;

namespace AldaNo.Core.Connectors.KeyStorage
{
    /// <summary>Thrown when credentials exist on disk but the key that protects them can't be read.</summary>
    public sealed class CredentialKeyUnavailableException : Exception
    {
        public CredentialKeyUnavailableException(string message) : base(message) { }
    }

    /// <summary>
    /// Picks the machine install key: from the keyring when one is available, otherwise from the key file.
    ///
    /// A marker file records that this install has at some point stored its key in the keyring. When the
    /// keyring is available but the key isn't there, that decides what a fresh key means: if the marker is
    /// missing this is the first time the keyring has been offered, so the key file is expected and a new
    /// key is created in the keyring, or in the key file when the keyring refuses the write (some keyring
    /// daemons let Freedesktop clients read but not write a collection). If credentials already exist the
    /// marker isn't missing, so a new key would be wrong: it would be generated and then fail on the
    /// credentials check left over from the old key, which is how a keyring that briefly didn't answer
    /// used to wipe the saved connections. A key file that is already on disk is used as is. Either way
    /// credentials on disk survive a start in which the keyring isn't reachable.
    ///
    /// When the keyring is there and the key file still holds the same key from a start when it wasn't,
    /// the keyring wins and the file is removed: running one credential key across two stores only means
    /// a keyring problem can't be told from stale files.
    /// </summary>
    public sealed class CredentialKeyResolver
    {
        public const string KeyringUnavailableMessage =
            "Your saved credentials are protected by your system keyring, which isn't available right now. " +
            "Unlock or start your keyring and restart AldaNo, or reset saved credentials in Settings → Security.";

        private readonly IInstallKeyStore _file;
        private readonly IInstallKeyStore? _keyring;
        private readonly string _markerPath;
        private readonly DebugLogService? _debugLog;

        /// <param name="file">Key store backed by the owner-only key file.</param>
        /// <param name="keyring">Key store backed by the system keyring, or null on a host without one.</param>
        /// <param name="markerPath">
        /// Records that this install has had its key in the keyring. Its presence distinguishes a
        /// keyring that has never been seen working from one that has. Per-install, not per-user: profile
        /// roaming must not carry one machine's claim over to another that has no keyring.
        /// </param>
        /// <param name="debugLog">Reports which store the key came from. Optional.</param>
        public CredentialKeyResolver(
            IInstallKeyStore file,
            IInstallKeyStore? keyring,
            string markerPath,
            DebugLogService? debugLog = null)
        {
            _file = file;
            _keyring = keyring;
            _markerPath = markerPath;
            _debugLog = debugLog;
        }

        /// <summary>Display name of the store the key was last read from.</summary>
        public string? Location { get; private set; }

        /// <param name="hasEncryptedCredentials">
        /// True when encrypted credentials already exist on disk. <b>The caller must load and count them
        /// before calling Resolve</b>: the marker is only removed when that count is known to be zero,
        /// which it can't be while the credential file is locked.
        /// </param>
        public byte[] Resolve(bool hasEncryptedCredentials)
        {
            bool markerExists = File.Exists(_markerPath);
            // A null keyring store is treated exactly like one that isn't running, so hosts
            // without a keyring take the file-only path below.
            var availability = _keyring?.GetAvailability() ?? KeyStoreAvailability.Unavailable;

            if (availability == KeyStoreAvailability.Available)
            {
                byte[]? inKeyring = _keyring!.TryRead();
                if (inKeyring != null)
                {
                    // The file copy is deleted only when it matches byte for byte; a different key
                    // in the file is left alone rather than silently discarded.
                    byte[]? staleFileKey = _file.TryRead();
                    if (staleFileKey != null &&
                        staleFileKey.AsSpan().SequenceEqual(inKeyring))
                    {
                        _file.Delete();
                    }
                    else if (staleFileKey != null && !markerExists)
                    {
                        // Without the marker, a different file key was created after the keyring
                        // key, so it is the one that protects the credentials.
                        return Use(staleFileKey, _file);
                    }
                    // Written even on reads so an install whose marker write failed earlier gets
                    // another chance each start.
                    MarkInKeyring();
                    return Use(inKeyring, _keyring);
                }

                // The keyring has no key but the file does: move it. A key that was only ever in a file
                // says nothing about whether the keyring works now; it was either the keyring-unavailable
                // fallback or the pre-keyring default.
                byte[]? fromFile = _file.TryRead();
                if (fromFile != null)
                {
                    // The key file is deleted only after a verified keyring write; otherwise the
                    // file stays the source and the keyring is ignored this start.
                    if (TryStoreInKeyring(fromFile))
                    {
                        _file.Delete();
                        Log("Moved the credential key from the key file into the " + _keyring.DisplayName);
                        return Use(fromFile, _keyring);
                    }
                    return Use(fromFile, _file);
                }

                // Marker present plus credentials on disk means the keyring once held the key that
                // encrypted them; creating a new key here would strand those credentials.
                if (markerExists && hasEncryptedCredentials)
                {
                    return Unavailable("the key is missing from the keyring");
                }

                // 32 random bytes, a 256-bit key. Reached only when nothing is stored or no
                // credentials depend on the old key.
                byte[] created = RandomNumberGenerator.GetBytes(32);
                if (TryStoreInKeyring(created))
                {
                    return Use(created, _keyring);
                }
                // Fallback when the keyring refuses or can't verify the write; the file store
                // throws on failure, so this never silently loses the key.
                _file.TryWrite(created);
                return Use(created, _file);
            }

            // Keyring unavailable or locked: an existing key file is trusted without checking the
            // marker.
            byte[]? onDisk = _file.TryRead();
            if (onDisk != null)
            {
                return Use(onDisk, _file);
            }

            // Same rule as above, but the message names why the keyring couldn't be used.
            if (markerExists && hasEncryptedCredentials)
            {
                return Unavailable(availability == KeyStoreAvailability.Locked
                    ? "the keyring is locked"
                    : "no keyring is running");
            }

            // No usable key and nothing that depends on one, so the claim that the keyring holds
            // the key no longer applies.
            DeleteMarker();
            byte[] fresh = RandomNumberGenerator.GetBytes(32);
            _file.TryWrite(fresh);
            return Use(fresh, _file);
        }

        /// <summary>Forgets the key entirely. The next Resolve starts a new key file and keyring entry.</summary>
        public void DeleteAllKeys()
        {
            // Order matters little here, but the marker must go too, or a later Resolve with
            // credentials would refuse to make a new key.
            _keyring?.Delete();
            _file.Delete();
            DeleteMarker();
            // Cleared so the next Use logs the store it lands in.
            Location = null;
        }

        private bool TryStoreInKeyring(byte[] key)
        {
            if (!_keyring!.TryWrite(key))
            {
                return false;
            }
            // Writing to the keyring isn't proof that the read that follows will find the key (write
            // permission without collection visibility). Deleting the key file on an unverified write
            // could orphan credentials from one session to the next, so require a read-back first.
            byte[]? readBack = _keyring.TryRead();
            if (readBack == null || !readBack.AsSpan().SequenceEqual(key))
            {
                _debugLog?.LogWarning("Credentials",
                    "The " + _keyring.DisplayName + " didn't return the key it was given; keeping the key file");
                return false;
            }
            MarkInKeyring();
            return true;
        }

        /// <summary>
        /// Logs only when the store changes, so repeated Resolve calls from the same store don't
        /// repeat the message.
        /// </summary>
        private byte[] Use(byte[] key, IInstallKeyStore store)
        {
            if (Location != store.DisplayName)
            {
                Log("Credential key is in the " + store.DisplayName);
            }
            Location = store.DisplayName;
            return key;
        }

        /// <summary>
        /// Declared as returning a key so callers can write return Unavailable(...); it always
        /// throws.
        /// </summary>
        private byte[] Unavailable(string reason)
        {
            _debugLog?.LogError("Credentials", "Saved credentials can't be read: " + reason);
            throw new CredentialKeyUnavailableException(KeyringUnavailableMessage);
        }

        private void MarkInKeyring()
        {
            // Existence alone is the flag; the file's contents are never read.
            if (File.Exists(_markerPath))
            {
                return;
            }
            try
            {
                File.WriteAllText(_markerPath, "The credential key is stored in the system keyring.\n");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _debugLog?.LogWarning("Credentials", "Could not write the keyring marker: " + ex.Message, ex.ToString());
            }
        }

        private void DeleteMarker()
        {
            try
            {
                if (File.Exists(_markerPath))
                {
                    File.Delete(_markerPath);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _debugLog?.LogWarning("Credentials", "Could not delete the keyring marker: " + ex.Message, ex.ToString());
            }
        }

        private void Log(string message) => _debugLog?.LogInfo("Credentials", message);
    }
}
