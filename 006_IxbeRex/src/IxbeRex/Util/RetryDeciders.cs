using System;
using System.Linq;

namespace IxbeRex.Util
{
    public static class RetryDeciders
    {
        /// <returns>a decider that retries the exceptions of the given types and of their subtypes</returns>
        public static Func<Exception, bool> ForTypes(params Type[] types)
        {
            return e => types.Any(type => type.IsInstanceOfType(e));
        }
    }
}
