/*
 * Signals that no network is available. It carries no message, inner exception or extra data.
 */
using System;

namespace IxbeRex.Exceptions
{
    public class NoNetworkAvailableException : Exception
    {
        public NoNetworkAvailableException()
        {
        }
    }
}
