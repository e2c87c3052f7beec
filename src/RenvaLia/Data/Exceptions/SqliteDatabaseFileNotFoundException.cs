using System;
using IxbeRex.Util;

namespace RenvaLia.Data.Exceptions
{
    /// <summary>
    /// A <see cref="SqliteDatabaseFileNotFoundException"/> is thrown when the <see cref="DatabaseContext"/> open method is attempted when the database file does not exist.
    /// </summary>
    public sealed class SqliteDatabaseFileNotFoundException : Exception
    {
        /// <summary>
        /// cause must be given. Its HResult is copied so callers reading HResult see the underlying
        /// error's code.
        /// </summary>
        public SqliteDatabaseFileNotFoundException(string msg, Exception cause) : base(msg, Objects.RequireNonNull(cause))
        {
            HResult = cause.HResult;
        }
    }
}
