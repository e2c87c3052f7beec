/*
 * Represents one cached resource's metadata as an immutable object that can only be created
 * through its nested Builder. The Builder starts from defaults (FILE, PLACEHOLDER, size 0, null id
 * and signatures, dates from the time provider), lets callers override fields with chained
 * setters, and Build copies them into a new instance. To change a value, callers take CopyBuilder,
 * which preloads every field and keeps the current access time, then set what differs and build a
 * fresh object. Each instance keeps its ITimeProvider, so later age checks and copies use the same
 * clock.
 */
using System;

using RenvaLia.Cache.Exceptions;
using RenvaLia.Util;

using IxbeRex.Cache.Model;
using IxbeRex.Util;

namespace RenvaLia.Cache.Model
{
    public class ResourceMetadata
    {
        private readonly ITimeProvider timeProvider;

        public readonly string Id;

        public readonly DateTime CreatedDate;

        public readonly DateTime LastUpdatedDate;

        public readonly ResourceType Type;

        public readonly ResourceState State;

        public readonly long Size;

        public readonly string CachedSignature;

        public readonly string SignatureAfterFolderFetch;

        /// <summary>
        /// The Builder defaults and RefreshLastAccessedTime set this from the provider's UtcNow,
        /// and GetNonAccessedTimeSpan compares against that same clock.
        /// </summary>
        public readonly DateTime LastAccessedTime;

        // Set by the static constructor of the Builder
        private static Func<ITimeProvider, DateTime, Builder> BuilderFactory;

        // Instances are created through the Builder
        private ResourceMetadata(ITimeProvider timeProvider, string id, DateTime createdDate, DateTime lastUpdatedDate, ResourceType type, ResourceState state, long size, string cachedSignature, string signatureAfterFolderFetch, DateTime lastAccessedTime)
        {
            this.timeProvider = timeProvider;
            this.Id = id;
            this.CreatedDate = createdDate;
            this.LastUpdatedDate = lastUpdatedDate;
            this.Type = type;
            this.State = state;
            this.Size = size;
            this.CachedSignature = cachedSignature;
            this.SignatureAfterFolderFetch = signatureAfterFolderFetch;
            this.LastAccessedTime = lastAccessedTime;
        }

        public TimeSpan GetNonAccessedTimeSpan()
        {
            // Example: last accessed at 09:00 UTC and read at 09:45 UTC gives 45 minutes; an
            // access time set later than now through SetLastAccessedTime makes the result
            // negative.
            return this.timeProvider.UtcNow.Subtract(this.LastAccessedTime);
        }

        public Builder CopyBuilder()
        {
            // BuilderFactory is non-null here because an instance can only come from
            // Builder.Build, and using Builder has already run the static constructor that assigns
            // the factory. Passing LastAccessedTime to the factory keeps the access time unchanged
            // unless the caller refreshes it.
            return BuilderFactory(this.timeProvider, this.LastAccessedTime)
                .SetId(this.Id)
                .SetCreatedDate(this.CreatedDate)
                .SetLastUpdatedDate(this.LastUpdatedDate)
                .SetType(this.Type)
                .SetState(this.State)
                .SetSize(this.Size)
                .SetCachedSignature(this.CachedSignature)
                .SetSignatureAfterFolderFetch(this.SignatureAfterFolderFetch)
                ;
        }

        public class Builder
        {
            private readonly ITimeProvider timeProvider;

            private string Id;

            private DateTime CreatedDate;

            private DateTime LastUpdatedDate;

            private ResourceType Type;

            private ResourceState State;

            private long Size;

            private string CachedSignature;

            private DateTime LastAccessedTime;

            private string SignatureAfterFolderFetch;

            /// <summary>
            /// Public entry point for a new record, whose access time starts at the provider's
            /// UtcNow.
            /// </summary>
            public Builder(ITimeProvider timeProvider) : this(timeProvider, timeProvider.UtcNow)
            {

            }

            /// <summary>
            /// CreatedDate and LastUpdatedDate default to the provider's Now, not UtcNow as the
            /// access time does.
            /// </summary>
            internal Builder(ITimeProvider timeProvider, DateTime lastAccessedTime)
            {
                this.timeProvider = timeProvider;
                this.Id = null;
                this.CreatedDate = this.timeProvider.Now;
                this.LastUpdatedDate = this.timeProvider.Now;
                this.Type = ResourceType.FILE;
                this.State = ResourceState.PLACEHOLDER;
                this.Size = 0L;
                this.CachedSignature = null;
                this.SignatureAfterFolderFetch = null;
                this.LastAccessedTime = lastAccessedTime;
            }

            static Builder()
            {
                // Registers the internal constructor with the outer class, so CopyBuilder can
                // reach it through a delegate.
                ResourceMetadata.BuilderFactory = createBuilder;
            }

            private static Builder createBuilder(ITimeProvider timeProvider, DateTime lastAccessedTime)
            {
                return new Builder(timeProvider, lastAccessedTime);
            }

            /// <summary>
            /// Each setter changes this builder and returns it for chaining, so anyone holding the
            /// same builder sees the change.
            /// </summary>
            public Builder SetId(string id)
            {
                this.Id = id;
                return this;
            }

            public Builder SetCreatedDate(DateTime createdDate)
            {
                this.CreatedDate = createdDate;
                return this;
            }

            public Builder SetLastUpdatedDate(DateTime lastUpdatedDate)
            {
                this.LastUpdatedDate = lastUpdatedDate;
                return this;
            }

            public Builder SetType(ResourceType type)
            {
                this.Type = type;
                return this;
            }

            public Builder SetState(ResourceState state)
            {
                this.State = state;
                return this;
            }

            public Builder SetSize(long size)
            {
                this.Size = size;
                return this;
            }

            public Builder SetCachedSignature(string signature)
            {
                this.CachedSignature = signature;
                return this;
            }

            public Builder SetSignatureAfterFolderFetch(string signatureAfterFolderFetch)
            {
                this.SignatureAfterFolderFetch = signatureAfterFolderFetch;
                return this;
            }

            /// <summary>
            /// Use after CopyBuilder when an access should reset the age reported by
            /// GetNonAccessedTimeSpan.
            /// </summary>
            public Builder RefreshLastAccessedTime()
            {
                return this.SetLastAccessedTime(timeProvider.UtcNow);
            }

            public Builder SetLastAccessedTime(DateTime lastAccessTimeInTicks)
            {
                this.LastAccessedTime = lastAccessTimeInTicks;
                return this;
            }

            public ResourceMetadata Build()
            {
                // The builder stays usable, so calling Build again gives a separate instance with
                // the same field values.
                return new ResourceMetadata(timeProvider, this.Id, this.CreatedDate, this.LastUpdatedDate, this.Type,
                                            this.State, this.Size, this.CachedSignature, this.SignatureAfterFolderFetch, this.LastAccessedTime);
            }
        }
    }
}
