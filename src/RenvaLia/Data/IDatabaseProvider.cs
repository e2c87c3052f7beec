/*
 * Disposable provider exposing the database path and returning a DatabaseContext.
 */
using System;

namespace RenvaLia.Data
{
    public interface IDatabaseProvider : IDisposable
    {
        string DatabasePath { get; }

        DatabaseContext GetConnection();
    }
}
