/*
 * Immutable pair of a customer message and a help-page address. Equals compares both strings by
 * value.
 */
namespace RenvaLia.StatusMonitor
{
    public class JournalFailureMessageInfo
    {
        public readonly string Message;
        public readonly string ProductDocsUrlAddress;

        public JournalFailureMessageInfo(string message, string productDocsUrlAddress)
        {
            this.Message = message;
            this.ProductDocsUrlAddress = productDocsUrlAddress;
        }

        public override bool Equals(object obj)
        {
            // This is an exact runtime type match rather than "is", so a subclass instance never
            // equals a base instance, even when the strings match.
            if (obj == null || !this.GetType().Equals(obj.GetType()))
                return false;

            var that = (JournalFailureMessageInfo)obj;
            return this.Message == that.Message && ProductDocsUrlAddress == that.ProductDocsUrlAddress;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
