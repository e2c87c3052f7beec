using System.Web;
using IxbeRex.Exceptions;

namespace RenvaLia.WorkDocs
{
    /// <summary>
    /// Derives from RetryableException, so catch blocks for that type also catch this one.
    /// </summary>
    public class TransitionalStateException : RetryableException
    {
        public TransitionalStateException(string message) : base(message)
        {
        }
    }
}
