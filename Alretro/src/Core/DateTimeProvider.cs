using System;

namespace Alretro.Core
{
    /// <summary>
    /// Provider of time information to system, DateTimeProvider.Default provides time based on System.DateTime.UtcNow;
    /// </summary>
    public class DateTimeProvider : IDateTimeProvider
    {
        /// <summary>
        /// Instance of DateTimeProvider implementing IDateTimeProvider to be used by default.
        /// </summary>
        public static DateTimeProvider Default
        {
            get { return instance; }
        }

        /// <summary>
        /// One shared instance; it holds no state, so sharing it is harmless.
        /// </summary>
        private static DateTimeProvider instance = new DateTimeProvider();

        public DateTime UtcNow
        {
            get { return DateTime.UtcNow; }
        }
    }
}
