using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Amazon.Runtime;

namespace IxbeRex.Util
{
    public static class RetryDeciders
    {
        /// <returns>a decider that retries the exceptions of the given types and of their subtypes</returns>
        public static Func<Exception, bool> ForTypes(params Type[] types)
        {
            return e => types.Any(type => type.IsInstanceOfType(e));
        }

        /// <returns>deciders that retry the exceptions of the given types, and the service's answers that a
        /// later call may not get: throttling and failures on the service's side</returns>
        public static List<Func<Exception, bool>> ForTypesOrAmazonServiceException(params Type[] types)
        {
            return new List<Func<Exception, bool>>
            {
                ForTypes(types),
                e => e is AmazonServiceException s &&
                     (s.ErrorType == ErrorType.Receiver || (int)s.StatusCode >= 500 || (int)s.StatusCode == 429)
            };
        }
    }
}
