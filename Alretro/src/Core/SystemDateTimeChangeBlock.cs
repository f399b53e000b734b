using System;

namespace Alretro.Core
{
    /// <summary>
    /// Tool to create block where system time have specified value by specified provider IDateTimeProvider.
    /// </summary>
    public class SystemDateTimeChangeBlock : IDisposable
    {
        /// <summary>
        /// Blocks must be disposed in reverse order of creation; otherwise an outer block's
        /// provider is restored too early.
        /// </summary>
        private IDateTimeProvider originalProvider;
        public SystemDateTimeChangeBlock(IDateTimeProvider provider)
        {
            if (provider == null)
                throw new ArgumentNullException(nameof(provider));
            originalProvider = SystemDateTime.Provider;
            SystemDateTime.Provider = provider;
        }

        /// <summary>
        /// Restores the system time provider that was active before this block.
        /// </summary>
        public void Dispose()
        {
            SystemDateTime.Provider = originalProvider;
        }
    }
}
