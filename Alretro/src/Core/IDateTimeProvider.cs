using System;

namespace Alretro.Core
{
    /// <summary>
    /// Source of the current time, so that SystemDateTime can be given another clock.
    /// </summary>
    public interface IDateTimeProvider
    {
        DateTime UtcNow { get; }
    }
}
