/*
 * Auth code provider that returns the code given to its constructor on every request, whatever the
 * organization info. It reports itself as an SSO provider and does nothing on Dismiss.
 */
using RenvaLia.Discovery;
using IxbeRex.Util;

namespace RenvaLia.StorageProvider.WorkDocs.Auth
{
    class StaticAuthCodeProvider : IAuthCodeProvider
    {
        private readonly Optional<string> authCode;

        public StaticAuthCodeProvider(string authCode)
        {
            this.authCode = Optional.of(authCode);
        }

        public virtual bool IsSsoProvider()
        {
            return true;
        }

        public Optional<string> AcquireAuthToken(OrganizationInfo info)
        {
            return authCode;
        }

        public void Dismiss()
        {

        }
    }
}
