using System;
using System.IO;
using System.Threading.Tasks;
using IxbeRex.Exceptions;
using IxbeRex.Util;
using Xunit;

namespace WorkDrive.Tests.Core
{
    public class RetryStrategyTest
    {
        private static readonly RetryStrategy STRATEGY =
            new RetryStrategy(RetryDeciders.ForTypes(typeof(IOException), typeof(RetryableException)), 2, 1);

        [Fact]
        public void RetriesAcceptedFailuresUntilSuccess()
        {
            int calls = 0;
            int result = STRATEGY.Call(() =>
            {
                if (++calls < 3)
                {
                    throw new FileNotFoundException();
                }
                return 42;
            });

            Assert.Equal(42, result);
            Assert.Equal(3, calls);
        }

        [Fact]
        public void ExhaustedRetriesThrowTheLastFailureOrTheThresholdException()
        {
            int calls = 0;
            var original = Assert.Throws<RetryableException>(() =>
                STRATEGY.Call<int>(() => { calls++; throw new RetryableException("attempt " + calls, null); }));
            Assert.Equal("attempt 3", original.Message);

            calls = 0;
            var exceeded = Assert.Throws<ExceededRetryThresholdException>(() =>
                STRATEGY.Call<int>(() => { calls++; throw new IOException("attempt " + calls); },
                    OnRetriesExhaustedThrow.ExceededRetryThresholdException));
            Assert.Equal(3, exceeded.InnerExceptions.Count);
            Assert.Equal("attempt 3", exceeded.SeedException.Message);
        }

        [Fact]
        public async Task OtherFailuresAreNotRetried()
        {
            int calls = 0;
            Assert.Throws<InvalidOperationException>(() => STRATEGY.Call<int>(() => { calls++; throw new InvalidOperationException(); }));
            await Assert.ThrowsAsync<ArgumentException>(() => STRATEGY.Call(async () =>
            {
                calls++;
                await Task.Yield();
                throw new ArgumentException();
            }));
            Assert.Equal(2, calls);
        }
    }
}
