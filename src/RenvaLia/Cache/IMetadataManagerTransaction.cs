/*
 * Declares transactional lookup, put and remove of ResourceMetadata by relative path, with Commit
 * and IDisposable.
 */
using System;

using RenvaLia.Cache.Model;

namespace RenvaLia.Cache
{
    public interface IMetadataManagerTransaction: IDisposable
    {
        bool TryGetValue(string relativePath, out ResourceMetadata metadata);

        void Put(string relativePath, ResourceMetadata metadata);

        bool Remove(string relativePath);

        void Commit();
    }
}
