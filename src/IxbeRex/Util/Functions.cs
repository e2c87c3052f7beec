using System;
using System.Threading;
using log4net;

namespace IxbeRex.Util
{
    public static class Functions
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(Functions));

        public static readonly Action NO_OP_ACTION = () => { };

        public static readonly Func<object> NO_OP = ToFunc(NO_OP_ACTION);

        public static Func<object> ToFunc(this Action action)
        {
            return () =>
            {
                action();
                return null;
            };
        }

        public static Func<T, object> ToFunc<T>(this Action<T> action)
        {
            return param =>
            {
                action(param);
                return null;
            };
        }

        public static Func<T> ToMemoized<T>(Func<T> func)
        {
            var entity = new CachedEntity<T>(Timeout.InfiniteTimeSpan, t => func());
            return () => entity.Value;
        }

        public static void Dedupe(object monitor, Action action)
        {
            if (Monitor.TryEnter(monitor))
            {
                try
                {
                    action();
                }
                finally
                {
                    Monitor.Exit(monitor);
                }
            }
        }

        public static void GatedAccessRun(ref long counterValue, GatedAccess gatedAccess, Action action)
        {
            GatedAccessRun(ref counterValue, gatedAccess, ToFunc(action));
        }

        /// <summary>
        /// Use this helper method to wrap certain code so it runs only on one thread at a time.
        /// Use GatedAccess.Enter as gatedAccess parameter from code requesting legitimate access.
        /// Use GatedAccess.Exit as gatedAccess parameter from code that typically assumes some
        /// state upon requesting access and restores the former state upon exiting.
        /// </summary>
        /// <param name="func">This function will be invoked at most once between Enter/Exit pair.</param>
        public static Optional<T> GatedAccessRun<T>(ref long counterValue, GatedAccess gatedAccess, Func<T> func)
        {
            if (gatedAccess == GatedAccess.Enter && Interlocked.CompareExchange(ref counterValue, 1, 0) == 0 ||
                gatedAccess == GatedAccess.Exit && Interlocked.CompareExchange(ref counterValue, 0, 1) == 1)
            {
                return Optional.OfNullable(func());
            }

            return Optional.Empty<T>();
        }

        public static void RunSafely(Action action, bool printError = true)
        {
            RunSafely(ToFunc(action), printError);
        }

        public static void RunSafely(Action action, Optional<string> message, bool printError = true)
        {
            RunSafely(ToFunc(action), message, printError);
        }

        public static Optional<T> RunSafely<T>(Func<T> func, bool printError = true)
        {
            return RunSafely(func, Optional.Empty<string>(), printError);
        }

        public static Optional<T> RunSafely<T>(Func<T> func, Optional<string> message, bool printError = true)
        {
            try
            {
                return Optional.OfNullable(func());
            }
            catch (Exception e)
            {
                if (printError)
                {
                    LOG.Warn("Suppressing error - " + message.ValueOrDefault(""), e);
                }
                return Optional.Empty<T>();
            }
        }
    }
}
