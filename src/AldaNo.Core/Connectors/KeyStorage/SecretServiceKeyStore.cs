using System;
using System.Diagnostics;
using AldaNo.Core.Services;

namespace AldaNo.Core.Connectors.KeyStorage
{
    /// <summary>
    /// Stores the install key in the desktop's secret service (GNOME Keyring, KWallet, KeePassXC...) through
    /// libsecret's <c>secret-tool</c>, as base64 under the attributes <c>service=AldaNo</c> and
    /// <c>key=</c> the key name. Where the tool or the service isn't there, the store reports
    /// <see cref="KeyStoreAvailability.Unavailable"/> and the resolver uses the key file.
    /// </summary>
    public sealed class SecretServiceKeyStore : IInstallKeyStore
    {
        private static readonly TimeSpan ToolTimeout = TimeSpan.FromSeconds(10);

        private readonly DebugLogService? _debugLog;
        private readonly string _keyName;
        private readonly string _toolPath;

        /// <param name="keyName">Value of the <c>key</c> attribute the entry is stored under.</param>
        /// <param name="secretToolPath">The <c>secret-tool</c> to run; null takes it from PATH.</param>
        public SecretServiceKeyStore(DebugLogService? debugLog, string keyName, string? secretToolPath)
        {
            _debugLog = debugLog;
            _keyName = keyName;
            _toolPath = secretToolPath ?? "secret-tool";
        }

        public string DisplayName => "system keyring";

        /// <summary>
        /// A lookup that runs tells: exit 0 (found) or exit 1 with nothing on stderr (not found) is a
        /// working service; a message about a locked collection is Locked; anything else is Unavailable.
        /// </summary>
        public KeyStoreAvailability GetAvailability()
        {
            if (!OperatingSystem.IsLinux()) return KeyStoreAvailability.Unavailable;
            var lookup = Run(null, "lookup");
            if (lookup is not { } result) return KeyStoreAvailability.Unavailable;
            if (result.ExitCode == 0 || (result.ExitCode == 1 && result.Error.Length == 0)) return KeyStoreAvailability.Available;
            return result.Error.Contains("locked", StringComparison.OrdinalIgnoreCase)
                ? KeyStoreAvailability.Locked
                : KeyStoreAvailability.Unavailable;
        }

        public byte[]? TryRead()
        {
            if (Run(null, "lookup") is not { ExitCode: 0 } result || result.Output.Trim().Length == 0) return null;
            try
            {
                return Convert.FromBase64String(result.Output.Trim());
            }
            catch (FormatException)
            {
                _debugLog?.LogWarning("Credentials", "The keyring entry for the credential key isn't base64; ignored");
                return null;
            }
        }

        /// <summary>The secret goes in on stdin, so it never appears in a process list.</summary>
        public bool TryWrite(byte[] key)
            => Run(Convert.ToBase64String(key), "store", "--label=AldaNo credential key") is { ExitCode: 0 };

        public void Delete()
        {
            if (Run(null, "clear") is not { ExitCode: 0 })
                _debugLog?.LogWarning("Credentials", "Could not clear the credential key from the " + DisplayName);
        }

        /// <summary>Null when the tool can't be started or doesn't finish in time.</summary>
        private (int ExitCode, string Output, string Error)? Run(string? input, params string[] command)
        {
            var start = new ProcessStartInfo(_toolPath)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            foreach (var arg in command) start.ArgumentList.Add(arg);
            foreach (var arg in new[] { "service", "AldaNo", "key", _keyName }) start.ArgumentList.Add(arg);
            try
            {
                using var process = Process.Start(start);
                if (process == null) return null;
                process.StandardInput.Write(input ?? "");
                process.StandardInput.Close();
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(ToolTimeout))
                {
                    process.Kill();
                    _debugLog?.LogWarning("Credentials", "secret-tool " + command[0] + " did not finish; the keyring is treated as unavailable");
                    return null;
                }
                return (process.ExitCode, output.Result, error.Result.Trim());
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or System.IO.IOException)
            {
                _debugLog?.LogInfo("Credentials", "secret-tool can't be run: " + ex.Message);
                return null;
            }
        }
    }
}
