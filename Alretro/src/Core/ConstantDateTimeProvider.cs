using System;

namespace Alretro.Core
{
    /// <summary>
    /// Implementation of IDateTimeProvider allowing to have static time.
    /// </summary>
    public class ConstantDateTimeProvider : IDateTimeProvider
    {
        public ConstantDateTimeProvider(DateTime value)
        {
            UtcNow = value;
        }

        /// <summary>
        /// The value is fixed at construction, so time never advances under this provider.
        /// </summary>
        public DateTime UtcNow { get; private set; }
    }
}
