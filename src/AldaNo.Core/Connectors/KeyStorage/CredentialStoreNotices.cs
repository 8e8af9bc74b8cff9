using System;

namespace AldaNo.Core.Connectors.KeyStorage
{
    /// <summary>
    /// A message the interface should show about the credential key, shared by everything that reads or
    /// saves connection credentials (see CredentialKeyResolver.KeyringUnavailableMessage for the wording).
    /// The shells create the instance once and put the same instance wherever the connection manager,
    /// the connectors and the settings page are created, so when the keyring stops answering the message
    /// shows wherever the matching data is.
    /// </summary>
    public sealed class CredentialStoreNotices
    {
        /// <summary>Raised when the message changes. Not raised when the same message is reported again.</summary>
        public event Action<string>? ProblemReported;

        /// <summary>The current message, or null when the credential key is available.</summary>
        public string? CurrentProblem { get; private set; }

        public void Report(string message)
        {
            // Compared before assignment so only a different message raises the event; reporting
            // the same text twice notifies once.
            bool changed = CurrentProblem != message;
            CurrentProblem = message;
            if (changed)
            {
                ProblemReported?.Invoke(message);
            }
        }

        /// <summary>
        /// Raises no event, so listeners keep showing the last message until they read
        /// CurrentProblem again.
        /// </summary>
        public void Clear() => CurrentProblem = null;
    }
}
