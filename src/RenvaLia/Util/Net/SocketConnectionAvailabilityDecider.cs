/*
 * Decides network availability by reaching one host from a fixed list. With no proxy, or one that
 * bypasses the host, it makes a direct TCP connect on a configurable port (443 by default).
 * Otherwise it sends an HTTPS HEAD request through the proxy. The first host that answers is
 * remembered and later checks probe only that host. Each probe is retried by a RetryStrategy
 * inside a wait bounded by TIMEOUT, and any failure yields false, which BinaryAvailabilityDecider
 * maps to NO_NETWORK_CONNECTION. An UNAUTHENTICATED reason on the supplied tracker makes the check
 * unavailable without probing.
 */
using IxbeRex.Exceptions;
using IxbeRex.Util;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace RenvaLia.Util.Net
{
    public class SocketConnectionAvailabilityDecider : BinaryAvailabilityDecider
    {
        /// <summary>
        /// Empty until a host from HOSTNAMES answers, then pinned to that host. The field is not
        /// readonly because IsAvailable() writes it.
        /// </summary>
        private IxbeRex.Util.Optional<string> hostname;
        private readonly int port;
        private readonly RetryStrategy retryStrategy;
        private readonly IAvailabilityTracker availabilityTracker;
        
        private static readonly ICollection<string> HOSTNAMES = new List<string>() {
    "s3.amazonaws.com", // - standard USA
    "s3.us-west-2.amazonaws.com", // - Oregon
    "s3.eu-west-1.amazonaws.com", // - Ireland
    "s3.ap-northeast-1.amazonaws.com", // - Tokyo
    "s3.ap-southeast-1.amazonaws.com", // - Singapore
    "s3.ap-southeast-2.amazonaws.com" // - Sydney
};

        internal static readonly TimeSpan TIMEOUT = TimeSpan.FromSeconds(5);
        private const int DEFAULT_PORT = 443;

        internal const UnavailableReason REASON = UnavailableReason.NO_NETWORK_CONNECTION;
        private WebRequestHandler webRequestHandler;
        private HttpClient httpClient;

        /// <summary>
        /// The predicate returns true for every exception, so a failure of any kind in an attempt
        /// is retried.
        /// </summary>
        internal static readonly RetryStrategy DEFAULT_RETRY_STRATEGY =
            new RetryStrategy(ex =>
            {
                return true;
            }, 3, 100);

        public SocketConnectionAvailabilityDecider(
            IAvailabilityTracker availabilityTracker) : this(Optional.empty<string>(), DEFAULT_PORT, DEFAULT_RETRY_STRATEGY, availabilityTracker)
        {
        }

        internal SocketConnectionAvailabilityDecider(
            Optional<string> hostname,
            int port,
            RetryStrategy retryStrategy, IAvailabilityTracker availabilityTracker) : base(REASON)
        {
            this.hostname = hostname;
            this.port = port;
            this.retryStrategy = retryStrategy;
            this.availabilityTracker = availabilityTracker;
            // The handler uses the system default proxy with the current user's credentials and
            // turns caching off, so a HEAD probe cannot be answered from a cache.
            webRequestHandler = new WebRequestHandler
            {
                UseDefaultCredentials = true,
                Proxy = WebRequest.DefaultWebProxy,
                CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore),
            };
            httpClient = new HttpClient(webRequestHandler);
        }

        /// <summary>
        /// The class has no Dispose, so the finalizer is what releases the client and the handler.
        /// </summary>
        ~SocketConnectionAvailabilityDecider()
        {
            httpClient?.Dispose();
            webRequestHandler?.Dispose();
        }

        protected override bool IsAvailable()
        {
            if (availabilityTracker.GetUnavailableReasons().Contains(UnavailableReason.UNAUTHENTICATED))
            {
                return false;
            }

            if (hostname.HasValue)
            {
                // Once a host is pinned, only that host is probed. If it later fails, the result
                // is false and the other hosts are not tried again.
                return IsAvailable(hostname.Value);
            }

            // Hosts are tried in list order. If each of the six waits runs to its 5-second
            // TIMEOUT, a fully offline check can take about 30 seconds.
            foreach (var hostname in HOSTNAMES)
            {
                if (IsAvailable(hostname))
                {
                    this.hostname = Optional.of(hostname);
                    return true;
                }
            }
            return false;
        }

        internal virtual bool IsAvailable(string hostname)
        {
            Socket socket = null;
            // Set in finally once the outer wait ends. A retry still running on the pool thread
            // after a timeout then returns false instead of probing again.
            bool canceled = false;
            try
            {
                return Tasks.Await(Task.Run<bool>(() => retryStrategy.Call(() =>
                {
                    if (canceled)
                    {
                        return false;
                    }
                    var proxy = webRequestHandler.Proxy;
                    var uri = new UriBuilder("https", hostname).Uri;
                    // Direct TCP is used when there is no proxy or the proxy bypasses this host;
                    // otherwise the probe has to go through the proxy as HTTP.
                    if (proxy == null || proxy.IsBypassed(uri))
                    {
                        // Only IPv4 addresses are used. A host without one makes First throw,
                        // which counts as a failed attempt.
                        var ip = Dns
                              .GetHostEntry(hostname)
                              .AddressList.First(addr => addr.AddressFamily == AddressFamily.InterNetwork);
                        var endPoint = new IPEndPoint(ip, port);
                        socket = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                        Connect(socket, endPoint);
                    }
                    else
                    {
                        HttpResponseMessage response = null;
                        try
                        {
                            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Head, uri))
                            {
                                var task = httpClient.SendAsync(request);
                                // Any HTTP status, including an error status, counts as reachable,
                                // because no status code is checked. Only a send that throws,
                                // faults or is canceled fails the attempt.
                                task.Wait();
                                response = task.Result;
                                if (task.IsFaulted)
                                {
                                    throw task.Exception;
                                }
                                else if (task.IsCanceled)
                                {
                                    throw new WebRequestWithProxyCanceledRetryableException("Web request to check network availability with proxy enabled was canceled, will retry");
                                }
                            }
                        }
                        finally
                        {
                            if (response != null)
                            {
                                response.Dispose();
                            }
                        }
                    }
                    // Reaching this line means the direct connect or the HEAD request finished
                    // without an exception.
                    return true;
                }, OnRetriesExhaustedThrow.OriginalException)), TIMEOUT);
            }
            catch
            {
                // Timeouts, DNS failures, refused connections and exhausted retries all end here
                // as unavailable.
                return false;
            }
            finally
            {
                canceled = true;
                // The socket from the most recent attempt is disposed even when the wait timed
                // out.
                if (socket != null)
                {
                    socket.Dispose();
                }
            }
        }

        /// <summary>
        /// Virtual so that the connect step can be replaced. A successful connect is followed at
        /// once by a disconnect, since only reachability matters.
        /// </summary>
        protected virtual void Connect(Socket socket, EndPoint endpoint)
        {
            socket.Connect(endpoint);
            socket.Disconnect(false);
        }
    }

    /// <summary>
    /// Derives from RetryableException so that a canceled proxied request is marked as retryable.
    /// </summary>
    internal class WebRequestWithProxyCanceledRetryableException : RetryableException
    {
        public WebRequestWithProxyCanceledRetryableException(string msg) : base(msg)
        {

        }
    }
}
