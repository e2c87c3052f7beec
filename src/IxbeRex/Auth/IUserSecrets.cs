using IxbeRex.Models;

namespace IxbeRex.Auth
{
    /// <summary>
    /// Per FetchAuthSecrets' contract, an empty store yields an empty object rather than null, so
    /// callers should test its contents, not compare it with null.
    /// </summary>
    public interface IUserSecrets
    {
        /// <summary>
        /// Reset auth secrets
        /// </summary>
        void ResetAuthSecrets();

        /// <summary>
        /// Update the secure store
        /// </summary>
        /// <param name="persistedAuthSecrets">Secrets to be persisted</param>
        PersistedAuthSecrets PersistAuthSecrets(PersistedAuthSecrets persistedAuthSecrets);

        /// <summary>
        /// Fetch the persisted credentials. If no credentials are persisted, an empty PersistedProperties
        /// object is returned.
        /// </summary>
        /// <returns>Persisted auth secrets</returns>
        PersistedAuthSecrets FetchAuthSecrets();
    }
}
