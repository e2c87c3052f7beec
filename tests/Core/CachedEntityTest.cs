using System;
using IxbeRex.Util;
using Xunit;

namespace WorkDrive.Tests.Core
{
    public class CachedEntityTest
    {
        private class Clock : ITimeProvider
        {
            public DateTime UtcNow { get; set; } = new DateTime(2026, 1, 1);
            public DateTime Now => UtcNow;
        }

        [Fact]
        public void ValueIsFetchedAgainFromTheCurrentOneOnceItExpires()
        {
            var clock = new Clock();
            var entity = new CachedEntity<int>(TimeSpan.FromMinutes(5), current => current + 1, clock);

            Assert.Equal(1, entity.Value);
            clock.UtcNow += TimeSpan.FromMinutes(4);
            Assert.Equal(1, entity.Value);
            Assert.False(entity.IsInvalid());
            clock.UtcNow += TimeSpan.FromMinutes(1);
            Assert.True(entity.IsInvalid());
            Assert.Equal(2, entity.Value);

            var forever = new CachedEntity<int>(TimeSpan.MaxValue, current => current + 1, clock);
            Assert.Equal(1, forever.Value);
            clock.UtcNow += TimeSpan.FromDays(3650);
            Assert.Equal(1, forever.Value);
        }
    }
}
