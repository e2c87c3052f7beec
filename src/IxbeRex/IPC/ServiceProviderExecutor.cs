/*
 * Singleton that runs registered provider delegates by name, logs critical calls, and turns a
 * missing provider into NoProviderException. That exception derives from WCF's FaultException, so
 * a service operation that hits it returns a fault to the client instead of failing the channel.
 */
using IxbeRex.Util;
using System;
using System.ServiceModel;
using log4net;

namespace IxbeRex.IPC
{
    public class ServiceProviderExecutor : IServiceProviderExecutor
    {
        private static ILog LOG = LogManager.GetLogger(typeof(ServiceProviderExecutor));

        public static IServiceProviderExecutor INSTANCE = new ServiceProviderExecutor();

        #region IServiceProviderExecutor
        private ServiceProviderExecutor()
        {
        }

        public void ExecuteProvider(string name, string path, Action<string> provider)
        {
            ExecuteProvider(name, path, provider.ToFunc(), true);
        }

        /// <summary>
        /// isCritical only controls logging; the provider runs either way and its exceptions reach
        /// the caller unchanged.
        /// </summary>
        public T ExecuteProvider<T>(string name, string path, Func<string, T> provider, bool isCritical = true)
        {
            if (isCritical) LOG.Info(name + " path='" + path + "'");
            if (provider == null)
            {
                throw new NoProviderException(name + " - No provider registered");
            }
            return provider(path);
        }

        public void ExecuteProvider(string name, Action provider)
        {
            if (provider == null)
            {
                throw new NoProviderException(name + " - No provider registered");
            }

            // Action overloads always log, since they pass isCritical=true.
            ExecuteProvider(name, provider.ToFunc(), true);
        }

        public T ExecuteProvider<T>(string name, Func<T> provider, bool isCritical = true)
        {
            if (isCritical) LOG.Info(name + "...");
            if (provider == null)
            {
                throw new NoProviderException(name + " - No provider registered");
            }
            return provider();
        }
        #endregion
    }

    public class NoProviderException : FaultException
    {
        public NoProviderException(string message) : base(message)
        {
        }
    }
}
