using System;
using System.Collections.Generic;

namespace AldaNo.Core.Connectors;

/// <summary>
/// Other members default to an empty backup list and a null key location.
/// </summary>
public interface ICredentialService
{
    void SaveCredential(string key, string username, string secret);
    (string Username, string Secret)? GetCredential(string key);
    void DeleteCredential(string key);
    /// <summary>
    /// The bool overload's default ignores its flag and calls this one, so the flag does nothing
    /// unless overridden.
    /// </summary>
    void ResetAll();

    /// <summary>
    /// Resets all credentials. If <paramref name="deleteDamagedBackups"/> is true,
    /// also removes any damaged-state backup copies.
    /// </summary>
    void ResetAll(bool deleteDamagedBackups) => ResetAll();

    /// <summary>
    /// File paths of credential-key backups preserved after a damaged key file was quarantined.
    /// </summary>
    IReadOnlyList<string> DamagedBackups => Array.Empty<string>();

    /// <summary>
    /// Human-readable location(s) of the credential key.
    /// </summary>
    string? KeyLocation => null;
}
