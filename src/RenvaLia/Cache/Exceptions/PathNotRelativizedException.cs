/*
 * Internal exception thrown by PathConverter.ToRelativePath; the parameterless constructor chains
 * to the message constructor with an empty string.
 */
using System;

namespace RenvaLia.Cache.Exceptions
{
    internal class PathNotRelativizedException : Exception
    {
        public PathNotRelativizedException() : this("")
        {

        }

        public PathNotRelativizedException(string message) : base(message)
        {

        }

    }
}
