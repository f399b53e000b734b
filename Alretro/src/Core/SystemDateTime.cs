using System;

namespace Alretro.Core
{
    /// <summary>
    /// Provides access to system time and methods to control it, mostly for test purpose.
    /// </summary>
    public static class SystemDateTime
    {
        private static IDateTimeProvider provider;
        /// <summary>
        /// Provider of time information to system.
        /// </summary>
        public static IDateTimeProvider Provider
        {
            get { return provider; }
            // Null is rejected so UtcNow always has a provider to ask.
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                provider = value;
            }
        }
        /// <summary>
        /// The default provider is installed before first use, so UtcNow works without setup.
        /// </summary>
        static SystemDateTime()
        {
            ResetToDefault();
        }

        /// <summary>
        /// Primary access to provider Universal Time Now.
        /// </summary>
        public static DateTime UtcNow
        {
            get { return Provider.UtcNow; }
        }

        /// <summary>
        /// Replaces provider with default one, generally thats System.DateTime.UtcNow;
        /// </summary>
        public static void ResetToDefault()
        {
            Provider = DateTimeProvider.Default;
        }
    }
}
