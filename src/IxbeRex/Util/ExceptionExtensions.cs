using System;

namespace IxbeRex.Util
{
    public static class ExceptionExtensions
    {
        /// <returns>whether the exception is of exactly the given type</returns>
        public static bool SameAs<T>(this Exception e) where T : Exception
        {
            return e != null && e.GetType() == typeof(T);
        }

        /// <returns>whether the exception is of exactly the given type; if so, the exception as that type</returns>
        public static bool SameAs<T>(this Exception e, out T typed) where T : Exception
        {
            typed = e.SameAs<T>() ? (T)e : null;
            return typed != null;
        }

        /// <returns>whether the exception is of the given type or of a subtype</returns>
        public static bool IsAssignableTo<T>(this Exception e)
        {
            return e is T;
        }
    }
}
