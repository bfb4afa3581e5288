using System;
using System.Runtime.CompilerServices;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Cache parameters
    /// </summary>
    public struct CacheParameters
    {
        private static readonly TimeSpan defaultDuration = TimeSpan.FromMinutes(10.0);
        private const int defaultSize = 128;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="duration">How long to cache</param>
        public CacheParameters(TimeSpan duration)
        {
            Duration = duration;
            // With only a duration, the size stays at the default of 128.
            Size = defaultSize;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="duration">How long to cache</param>
        /// <param name="size">Maximum amount of items to cache</param>
        public CacheParameters(TimeSpan duration, int size)
        {
            Duration = duration;
            Size = size;
        }

        /// <summary>
        /// Default
        /// </summary>
        public static CacheParameters Default { get; } = new CacheParameters(defaultDuration, defaultSize);

        /// <summary>
        /// How long to cache
        /// </summary>
        public TimeSpan Duration { get; private set; }

        /// <summary>
        /// Maximum amount of items to cache
        /// </summary>
        public int Size { get; private set; }

        /// <summary>
        /// Assign default if needed
        /// </summary>
        /// <param name="cacheParameters">Cache parameters</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static void AssignDefaultIfNeeded(ref CacheParameters cacheParameters)
        {
            // Defaults apply only when both values are non-positive. default(CacheParameters) gets
            // 10 minutes and 128 items, but a zero duration with size 50 keeps both values as
            // given.
            if (cacheParameters.Duration.Ticks <= 0L && cacheParameters.Size <= 0)
            {
                cacheParameters.Duration = defaultDuration;
                cacheParameters.Size = defaultSize;
            }
        }
    }
}
