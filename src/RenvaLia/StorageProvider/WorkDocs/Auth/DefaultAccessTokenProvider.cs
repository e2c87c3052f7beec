/*
 * Hands out an access token held as a cached Task, so callers share one fetch. Invalidate clears
 * the cache only after the task has finished. A throttling fault is kept cached and returned again
 * rather than cleared.
 */
using System;
using System.Threading.Tasks;
using RenvaLia.StorageProvider.Exceptions;
using IxbeRex.Util;

namespace RenvaLia.StorageProvider.WorkDocs.Auth
{
    public class DefaultAccessTokenProvider : IAccessTokenProvider
    {
        private readonly CachedEntity<Task<string>> accessToken;

        public DefaultAccessTokenProvider(CachedEntity<Task<string>> accessToken)
        {
            this.accessToken = accessToken;
        }

        public Task<string> GetAccessTokenAsync()
        {
            if (this.accessToken.Value.IsFaulted)
            {
                Invalidate();
            }
            return accessToken.Value;
        }

        public void Invalidate()
        {
            Task<string> runningTask = accessToken.Value;
            // A task that is still running is left cached, so callers keep sharing it.
            if (runningTask.IsCompleted)
            {
                if (runningTask.IsFaulted) {
                    // InnerException is the first fault wrapped by the task's AggregateException.
                    if(runningTask.Exception.InnerException is ThrottlingException ||
                        Util.ExceptionUtils.IsThrottling(runningTask.Exception.InnerException)) {
                        return;
                    }
                    
                }
                
                accessToken.Invalidate();
            }
        }
    }
}
