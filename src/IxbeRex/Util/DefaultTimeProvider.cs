using System;

namespace IxbeRex.Util
{
    public class DefaultTimeProvider : ITimeProvider
    {
        public static readonly ITimeProvider INSTANCE = new DefaultTimeProvider();

        public DateTime Now => DateTime.Now;

        public DateTime UtcNow => DateTime.UtcNow;
    }
}
