/*
 * Disposable pool whose TryGet yields a connection provider and reports success.
 */
using System;

namespace RenvaLia.Data
{
    public interface IDatabaseConnectionPool: IDisposable
    {
        bool TryGet(out IDatabaseConnectionProvider connectionProvider);
    }
}
