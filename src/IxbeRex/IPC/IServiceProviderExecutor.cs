/*
 * Runs a named provider delegate, optionally passing it a path, and returns the delegate's result
 * when it has one.
 */
using System;

namespace IxbeRex.IPC
{
    /// <summary>
    /// Util class to execute service functions.
    /// </summary>
    public interface IServiceProviderExecutor
    {
        void ExecuteProvider(string name, string path, Action<string> provider);

        /// <summary>
        /// The isCritical flag defaults to true and appears only on the overloads that return a
        /// result.
        /// </summary>
        T ExecuteProvider<T>(string name, string path, Func<string, T> provider, bool isCritical = true);

        void ExecuteProvider(string name, Action provider);

        T ExecuteProvider<T>(string name, Func<T> provider, bool isCritical = true);
    }
}
