/*
 * Exception for journal processing failures that always wraps an underlying cause.
 */
using IxbeRex.Util;
using System;

namespace IxbeRex.Exceptions {
    public class JournalProcessingException : Exception {
        /// <summary>
        /// The inner exception goes through Objects.RequireNonNull before it reaches the base
        /// constructor.
        /// </summary>
        public JournalProcessingException(string message, Exception innerException) : base(message, Objects.RequireNonNull(innerException)) {
        }
    }
}
