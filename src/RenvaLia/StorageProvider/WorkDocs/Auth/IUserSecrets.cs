/*
 * Reset, persist and fetch operations for PersistedAuthSecrets; persisting returns a
 * PersistedAuthSecrets.
 */
using RenvaLia.Models;

namespace RenvaLia.StorageProvider.WorkDocs.Auth
{
    public interface IUserSecrets
    {
        void ResetAuthSecrets();

        PersistedAuthSecrets PersistAuthSecrets(PersistedAuthSecrets persistedAuthSecrets);

        PersistedAuthSecrets FetchAuthSecrets();
    }
}
