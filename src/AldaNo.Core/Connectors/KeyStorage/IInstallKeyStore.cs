namespace AldaNo.Core.Connectors.KeyStorage
{
    /// <summary>Whether a key store can be used right now.</summary>
    public enum KeyStoreAvailability
    {
        Available,
        /// <summary>The store is running but locked; its contents can't be read until the user unlocks it.</summary>
        Locked,
        /// <summary>No store is running on this host.</summary>
        Unavailable,
    }

    /// <summary>
    /// One place the machine install key can live: the owner-only key file or the system keyring.
    /// <see cref="CredentialKeyResolver"/> decides which one holds it.
    /// </summary>
    public interface IInstallKeyStore
    {
        /// <summary>Name of the store as shown to the user, e.g. "key file".</summary>
        string DisplayName { get; }

        KeyStoreAvailability GetAvailability();

        /// <summary>The stored key, or null when the store holds none.</summary>
        byte[]? TryRead();

        /// <summary>Stores the key; false when the store refused the write.</summary>
        bool TryWrite(byte[] key);

        /// <summary>Removes the stored key, if any.</summary>
        void Delete();
    }
}
